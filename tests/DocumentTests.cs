using System;
using System.IO;
using Xunit;

namespace InventorUtils.Tests
{
    public class DocumentTests
    {
        /// <summary>
        /// Internal name of the property set the Apprentice reads; the second test shows that a set
        /// with any other internal name is ignored.
        /// </summary>
        private const string DesignTracking = "{32853F0F-3444-11D1-9E93-0060B03C1CA6}";

        [Fact]
        public void ChangesPartNumberAndCreationDateInTheFile()
        {
            string document;
            Apprentice apprentice = Files.Open("Part.ipt",
                @"<Document><PropertySet InternalName='" + DesignTracking + @"'>
                    <Property Id='4' Name='Creation Date' Value='2001-02-03T00:00:00' Date='true' />
                    <Property Id='5' Name='Part Number' Value='P-1' />
                  </PropertySet></Document>", out document);

            // Only checks that dumping the properties does not throw before the updates.
            apprentice.DumpProps();
            Assert.True(apprentice.UpdatePartNumber("P-2"));
            Assert.True(apprentice.UpdateCreationDate(new DateTime(2020, 1, 2)));
            // The expected text follows PropertyData's declaration order (Id, Name, Value, Date),
            // because the serializer writes attributes in that order.
            Assert.Contains("Id=\"5\" Name=\"Part Number\" Value=\"P-2\"", File.ReadAllText(document));
            // The DateTime built here has an unspecified kind, so the round-trip format writes no
            // zone suffix, giving exactly 2020-01-02T00:00:00.
            Assert.Contains("Value=\"2020-01-02T00:00:00\" Date=\"true\"", File.ReadAllText(document));

            // Whatever argument is passed, the part number is expected to end up empty in the
            // file.
            apprentice.ResetPartNumber("unused");
            Assert.Contains("Id=\"5\" Name=\"Part Number\" Value=\"\"", File.ReadAllText(document));
        }

        [Fact]
        public void WritesNothingWithoutTheDesignTrackingSetOrItsProperty()
        {
            // Two cases: a Design Tracking set that is missing while another set holds id 5, and a
            // Design Tracking set that holds no properties at all.
            string withoutSet = "<Document><PropertySet InternalName='{OTHER}'><Property Id='5' Value='P-1' /></PropertySet></Document>";
            string withoutProperty = "<Document><PropertySet InternalName='" + DesignTracking + "' /></Document>";
            foreach (string xml in new string[] { withoutSet, withoutProperty })
            {
                string document;
                Apprentice apprentice = Files.Open("Part.ipt", xml, out document);

                Assert.False(apprentice.UpdatePartNumber("P-2"));
                Assert.False(apprentice.UpdateCreationDate(DateTime.Now));
                apprentice.ResetPartNumber("unused");
                // A byte-for-byte match with the single-quoted input fails on any save at all,
                // even one that keeps the same data.
                Assert.Equal(xml, File.ReadAllText(document));
            }
        }

        [Fact]
        public void BreaksPartAndAssemblyMemberLinksAndSaves()
        {
            foreach (string definition in new string[] { "Part", "Assembly" })
            {
                string document;
                // The file name has no extension, so the part or assembly handling must come from
                // the Definition attribute.
                Apprentice apprentice = Files.Open("Member", "<Document Definition='" + definition + "' Member='true' />", out document);

                Assert.True(apprentice.BreakConfigMemberLink());
                Assert.Contains("Member=\"false\"", File.ReadAllText(document));
            }
        }

        [Fact]
        public void RenamesAModifiableFactoryRowElseAnswersRowNameNotModifiable()
        {
            string rows = "<Row Name='M-01' Modifiable='true' /><Row Name='M-02' Modifiable='false' /></Document>";
            foreach (string definition in new string[] { "Part", "Assembly" })
            {
                string document;
                Apprentice apprentice = Files.Open("Factory", "<Document Definition='" + definition + "' Factory='true'>" + rows, out document);

                // The lowercase m-01 still finds row M-01, so the row lookup must ignore case;
                // success is reported as an empty string.
                Assert.Equal(string.Empty, apprentice.UpdateMemberName("m-01", "M-10"));
                Assert.Contains("Name=\"M-10\"", File.ReadAllText(document));
                Assert.Equal("RowNameNotModifiable", apprentice.UpdateMemberName("M-02", "M-20"));
                // A missing row gets the same answer as a row whose name cannot be modified.
                Assert.Equal("RowNameNotModifiable", apprentice.UpdateMemberName("M-99", "M-90"));
                Assert.Contains("Name=\"M-02\"", File.ReadAllText(document));
            }
        }

        [Fact]
        public void RefusesMemberChangesOnADocumentThatNeedsMigrating()
        {
            string document;
            Apprentice apprentice = Files.Open("Member.ipt", "<Document Definition='Part' Member='true' NeedsMigrating='true' />", out document);

            // xUnit's Assert.Throws matches the exact type, so both calls must throw Exception
            // itself, not a subclass.
            Assert.Throws<Exception>(() => apprentice.BreakConfigMemberLink());
            Assert.Throws<Exception>(() => apprentice.UpdateMemberName("M-01", "M-10"));
            // The single-quoted original is still there, so neither refused call wrote the file.
            Assert.Contains("Member='true'", File.ReadAllText(document));
        }

        [Fact]
        public void AnswersFromTheOpenDocumentOneAtATime()
        {
            string document;
            Apprentice apprentice = Files.Open("Part.ipt", "<Document RevisionId='{R1}' />", out document);

            Assert.Equal("Part.ipt", apprentice.DocDisplayName);
            Assert.Equal(document, apprentice.DocFileName);
            Assert.Equal("{R1}", apprentice.DatabaseRevisionId);
            Assert.Equal(12, apprentice.InventorVersion);
            // A second open while a document is open must fail with this message; after CloseDoc,
            // DocFileName is null and opening again succeeds.
            Exception second = Assert.Throws<Exception>(() => apprentice.OpenDoc(document));
            Assert.Equal("renameOpenTwoApprenticeDocs", second.Message);
            apprentice.CloseDoc();
            Assert.Null(apprentice.DocFileName);
            apprentice.OpenDoc(document);
        }

        [Fact]
        public void NeedsMigratingFollowsTheFlagForIPartsAndTheSavedVersionOtherwise()
        {
            string[] documents = {
                "<Document Definition='Part' Factory='true' NeedsMigrating='true' />",
                "<Document Definition='Part' NeedsMigrating='true' SavedMajor='5' SavedServicePack='2' />",
                "<Document Definition='Part' NeedsMigrating='true' SavedMajor='5' SavedServicePack='3' />" };
            // Every case sets NeedsMigrating. The iPart factory needs migrating on the flag alone,
            // while the plain part needs it at saved version 5 SP2 but not at 5 SP3.
            bool[] expected = { true, true, false };
            for (int i = 0; i < documents.Length; i++)
            {
                string document;
                Assert.Equal(expected[i], Files.Open("Part.ipt", documents[i], out document).DocNeedsMigrating);
            }
        }

        [Fact]
        public void IsInventorDWGOnlyForADrawingThatHoldsADocument()
        {
            // No document is opened; the DWG check works on a bare Apprentice.
            Apprentice apprentice = new Apprentice();

            Assert.True(apprentice.IsInventorDWG(Files.Write("Drawing.dwg", "<Document />")));
            // This content is not XML, so deserializing it throws InvalidOperationException, which
            // IsInventorDWG turns into false.
            Assert.False(apprentice.IsInventorDWG(Files.Write("Other.dwg", "AC1018")));
        }
    }
}

using System;
using System.IO;
using System.Xml.Serialization;
using InventorUtils.XmlHelpers;
using Xunit;

// The stand-in for Inventor keeps its active project process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InventorUtils.Tests
{
    /// <summary>Writes the documents and projects that the tests open, each in a folder of its own.</summary>
    internal static class Files
    {
        public const string Project =
            @"<Project Workspace='C:\Work'><Library Name='Content Center' Path='C:\CC' /><Library Name='Std' Path='C:\Lib\Std' /></Project>";

        public const string Assembly =
            @"<Document RevisionId='{R1}'>
                <Reference FullFileName='C:\Work\Plate.ipt' Index='2' />
                <Reference FullFileName='C:\Work\Sheet.xls' Index='3' Ole='true' />
                <Reference FullFileName='C:\Lib\Std\Screw.ipt' Index='1' LibraryName='Std' />
              </Document>";

        public static string Write(string name, string xml)
        {
            string folder = Path.Combine(Path.GetTempPath(), "InventorUtils.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            System.IO.File.WriteAllText(path, xml);
            return path;
        }

        /// <summary>Writes a document and opens it.</summary>
        public static Apprentice Open(string name, string xml, out string documentFile)
        {
            documentFile = Write(name, xml);
            Apprentice apprentice = new Apprentice();
            apprentice.OpenDoc(documentFile);
            return apprentice;
        }

        /// <summary>The redirection XML that the document's file holds.</summary>
        public static RedirectionsOuterTag ReadRedirections(string documentFile)
        {
            Apprentice apprentice = new Apprentice();
            apprentice.OpenDoc(documentFile);
            XmlSerializer serializer = new XmlSerializer(typeof(RedirectionsOuterTag));
            RedirectionsOuterTag redirections = (RedirectionsOuterTag)serializer.Deserialize(new StringReader(apprentice.RedirectionInfo));
            apprentice.CloseDoc();
            return redirections;
        }

        /// <summary>Makes the project the active one, as it is on a machine before a utility starts.</summary>
        public static string UseProject(string xml)
        {
            string projectFile = Write("Test.ipj", xml);
            new Apprentice().ProjectFile = projectFile;
            return projectFile;
        }
    }
}

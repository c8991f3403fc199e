using System.IO;
using System.Xml;

namespace InventorUtils.XmlHelpers
{
    public class XmlTextWriterFormattedNoDeclaration : XmlTextWriter
    {
        public XmlTextWriterFormattedNoDeclaration(TextWriter w)
            : base(w)
        {
            this.Formatting = Formatting.Indented;
        }

        /// <summary>
        /// Doing nothing here keeps the XML declaration out of the output.
        /// </summary>
        public override void WriteStartDocument()
        {
            //Override so that we do not get the XML declaration
            return;
        }
    }
}

/*
 * Rewrites the Fields section of a report definition file to match a DataTable's columns, building
 * the new fragment in memory and then regex-replacing the old one in the file text.
 */
using System;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.IO;

namespace Update2VersionBase
{
    public class ReportsUpdate
    {
        public static void UpdateReport(DataTable dt, String fileName)
        {
            string news;
            using (MemoryStream ms = new MemoryStream())
            {
                // A UTF8Encoding constructed without arguments writes no byte order mark, so the
                // decoded string starts with the element itself.
                using (XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding()))
                {
                    writer.WriteStartElement("Fields");
                    foreach (DataColumn col in dt.Columns)
                    {
                        // A column Id of type Int32 yields a Field named Id, with DataField Id and
                        // TypeName System.Int32.
                        writer.WriteStartElement("Field");
                        writer.WriteAttributeString("Name", col.ColumnName);
                        writer.WriteStartElement("DataField");
                        writer.WriteString(col.ColumnName);
                        writer.WriteEndElement();
                        writer.WriteStartElement("rd:TypeName");
                        writer.WriteString(col.DataType.FullName);
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                    writer.Flush();
                    news = Encoding.UTF8.GetString(ms.ToArray());
                }
            }

            string file = File.ReadAllText(fileName);
            // The lazy Singleline match spans line breaks and stops at the first closing tag;
            // every such block is replaced, and a file without one is written back unchanged.
            Regex r = new Regex("<Fields>.*?</Fields>", RegexOptions.Compiled | RegexOptions.Singleline);
            File.WriteAllText(fileName, r.Replace(file, news));
        }
    }
}

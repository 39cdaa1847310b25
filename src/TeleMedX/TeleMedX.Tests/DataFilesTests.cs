/*
 * Loads the shipped data files the way the windows read them, and checks that config.xml has at
 * least one confelem whose TAB is "field" and a non-empty clinik_id element, and that
 * localbase.xml has a root element.
 */
using System.Xml;
using Xunit;

namespace TeleMedX.Tests
{
    public class DataFilesTests
    {
        // Файлы data/, как их читают Window1.Window_Loaded, Window1.saveData и MainWindow.Window_Activated
        [Fact]
        public void ShippedDataFilesLoadAsTheWindowsReadThem()
        {
            XmlDocument xm = new XmlDocument();
            xm.Load("data/config.xml");
            XmlNodeList elemList = xm.GetElementsByTagName("confelem");
            int fields = 0;
            for (int i = 0; i < elemList.Count; i++)
            {
                // A confelem without a TAB attribute makes GetNamedItem return null, so this line
                // throws and the test fails.
                if (elemList.Item(i).Attributes.GetNamedItem("TAB").InnerText == "field")
                    fields++;
            }
            Assert.True(fields > 0);
            // Matches any element whose id attribute is clinik_id; if there is none,
            // SelectSingleNode returns null and InnerText throws.
            Assert.NotEqual("", xm.SelectSingleNode("//*[@id='clinik_id']").InnerText);

            XmlDocument lb = new XmlDocument();
            lb.Load("data/localbase.xml");
            Assert.NotNull(lb.DocumentElement);
        }
    }
}

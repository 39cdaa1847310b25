/*
 * Keeps an in-memory list of records read from data/localbase.xml beside the executable and shows
 * it in dataGrid1, with handlers to add, open, delete and fetch results for records. Every
 * activation of the window rebuilds the list from the file, so changes saved by a Window1 dialog
 * appear once focus returns here. Deleting and fetching results write to both the XML file and the
 * list, matching records by the lb_code attribute, and then refresh the grid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Net;
using System.Xml;

namespace TeleMedX
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One grid row built from an lbelem node: code comes from lb_code, desc from the node's
        /// text, and resultText from lb_result; result is true when lb_result is present or a fetch
        /// returned a non-empty body.
        /// </summary>
        public class ArticleItem
        {
            public string code { get; set; }
            public string desc { get; set; }
            public bool result { get; set; }
            public string resultText { get; set; }
        }
        /// <summary>
        /// Bound as dataGrid1.ItemsSource; the same instance is cleared and refilled, so every
        /// change must be followed by Items.Refresh instead of assigning a new source.
        /// </summary>
        List<ArticleItem> list = new List<ArticleItem>();
        /// <summary>
        /// Full path of the assembly file; handlers take its directory and append a slash to reach
        /// the data folder.
        /// </summary>
        string path = Assembly.GetAssembly(typeof(MainWindow)).Location;
        
        public MainWindow()
        {
            InitializeComponent();
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // An empty code makes Window1 start a new record with a generated code.
            Window1 wn = new Window1("");
            wn.ShowDialog();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the row's lb_code, which Window1 uses to load that record for
            // editing.
            Window1 wn = new Window1((sender as Button).Tag.ToString());
            wn.ShowDialog();
        }

        /// <summary>
        /// After a Yes/No confirmation, removes the record whose lb_code equals the button's Tag,
        /// first from the XML file and then from the list.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            MessageBoxResult mbr = MessageBox.Show("Вы уверены?", "Удалить запись", MessageBoxButton.YesNo);
            if (mbr == MessageBoxResult.Yes) {
                string appDir = System.IO.Path.GetDirectoryName(path)+"/";
                XmlDocument xm = new XmlDocument();
                xm.Load(appDir + "data/localbase.xml");
                XmlNodeList elemList = xm.GetElementsByTagName("lbelem");
                for (int i = 0; i < elemList.Count; i++)
                {
                    // Every lbelem is expected to carry lb_code; a node without it throws here.
                    if (elemList.Item(i).Attributes.GetNamedItem("lb_code").InnerText == (sender as Button).Tag.ToString())
                        elemList[i].ParentNode.RemoveChild(elemList[i]);
                }
                // The file is saved before the list is changed, so the grid only loses the row
                // after the on-disk removal succeeded.
                xm.Save(appDir + "data/localbase.xml");
                for (int i = 0; i < list.Count; i++) {
                    if (list[i].code == (sender as Button).Tag.ToString())
                    {
                        list.RemoveAt(i);
                    }
                }
                dataGrid1.Items.Refresh();
            }
        }

        /// <summary>
        /// Runs whenever the window becomes active, including after a Window1 dialog closes. Any
        /// load or parse error is swallowed, leaving only the rows added before the failure.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            string appDir = System.IO.Path.GetDirectoryName(path) + "/";
            list.Clear();
            try
            {
                XmlDocument xm = new XmlDocument();
                xm.Load(appDir + "data/localbase.xml");
                XmlNodeList elemList = xm.GetElementsByTagName("lbelem");
                for (int i = 0; i < elemList.Count; i++)
                {
                    ArticleItem item = new ArticleItem();
                    item.code = elemList.Item(i).Attributes.GetNamedItem("lb_code").InnerText;
                    // A present lb_result attribute, even an empty one, marks the row as having a
                    // result.
                    if (elemList.Item(i).Attributes.GetNamedItem("lb_result") != null)
                    {
                        item.result = true;
                        item.resultText = elemList.Item(i).Attributes.GetNamedItem("lb_result").InnerText;
                    }
                    item.desc = elemList.Item(i).InnerText;
                    list.Add(item);
                }
            }
            catch { }
            dataGrid1.ItemsSource = list;
            dataGrid1.Items.Refresh();
        }

        /// <summary>
        /// For each listed record, asks the results server for its result by code; a non-empty
        /// reply is stored in the row and in the lb_result attribute of the matching XML element,
        /// creating the attribute when it is absent.
        /// </summary>
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            string appDir = System.IO.Path.GetDirectoryName(path) + "/";

            // Only WebException is caught, so the first failed request stops the loop while
            // results already saved for earlier records stay in the file.
            try
            {
                for (int i = 0; i < list.Count; i++)
                {
                    var host = "https://results-server.example/get.php?id="+list[i].code;
                    var webrequest = WebRequest.Create(host);
                    webrequest.Method = "GET";
                    var webResponse = webrequest.GetResponse();
                    Console.WriteLine(((HttpWebResponse)webResponse).StatusDescription);

                    var dataStream = webResponse.GetResponseStream();
                    var reader = new StreamReader(dataStream);
                    var returnContent = reader.ReadToEnd();

                    reader.Close();
                    dataStream.Close();
                    webResponse.Close();
                    // An empty body means no result yet; the row and the file stay unchanged.
                    if (returnContent != "") {
                        list[i].result = true;
                        list[i].resultText = returnContent;
                        XmlDocument xm = new XmlDocument();
                        // The file is reloaded and saved once for each record with a result, so
                        // each write starts from the previous one.
                        xm.Load(appDir + "data/localbase.xml");
                        XmlNodeList elemList = xm.GetElementsByTagName("lbelem");
                        for (int j = 0; j < elemList.Count; j++)
                        {
                            if (elemList.Item(j).Attributes.GetNamedItem("lb_code").InnerText == list[i].code) {
                                if (elemList.Item(j).Attributes.GetNamedItem("lb_result") != null)
                                {
                                    elemList[j].Attributes.GetNamedItem("lb_result").InnerText = returnContent;
                                }
                                else {
                                    XmlAttribute attr = xm.CreateAttribute("lb_result");
                                    attr.InnerText = returnContent;
                                    elemList[j].Attributes.Append(attr);
                                }
                            
                            }
                        }
                        xm.Save(appDir + "data/localbase.xml");
                    }
                    dataGrid1.Items.Refresh();
                }
            }
            catch (WebException ex) { MessageBox.Show("Сервер недоступен: " + ex.Message); }
        }
    }
}

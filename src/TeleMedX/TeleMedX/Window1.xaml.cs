/*
 * Edit dialog for one record: the constructor either loads an existing lbelem from
 * data/localbase.xml by code or generates a new code, and Window_Loaded then reads data/config.xml
 * for description field labels and the clinic id. Photos are copied into the data folder under
 * random names and listed in comboBox1, whose entries are stored as a pipe-separated lb_image
 * attribute. saveData writes the record locally, replacing the old element when editing; button1
 * also clears the record's server images, uploads every listed photo, posts the record and shows
 * the server's reply. The zoom buttons share one scale factor that button2 and button7 reset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Net;
using System.Xml;
using System.Web;

namespace TeleMedX
{
    /// <summary>
    /// Логика взаимодействия для Window1.xaml
    /// </summary>
    public partial class Window1 : Window
    {
        static System.Windows.Forms.Timer aTimer;
        /// <summary>
        /// Static so that the instance field initializer below can use it.
        /// </summary>
        static string path = Assembly.GetAssembly(typeof(MainWindow)).Location;
        private string appDir = Path.GetDirectoryName(path) + "/";
        /// <summary>
        /// Name of the most recently added photo file inside the data folder.
        /// </summary>
        private string curImg = "";
        /// <summary>
        /// Non-empty only when editing an existing record; selects the update endpoint in sendData
        /// and the removal of the old element in saveData.
        /// </summary>
        private string updateCode = "";
        /// <summary>
        /// Labels of config entries whose TAB attribute is field, used to prefill the description
        /// of a new record.
        /// </summary>
        private List<string> fieldList = new List<string>();
        /// <summary>
        /// Filled by Window_Loaded from the config element with id clinik_id and sent to the server
        /// as cid.
        /// </summary>
        private string clinikID = "";
        public Window1(string code="")
        {
            InitializeComponent();
            if (code != "")
            {
                updateCode = code;
                // The code identifies the stored record, so it is locked while editing.
                this.textBoxCode.IsReadOnly = true;
                XmlDocument xm = new XmlDocument();
                xm.Load(appDir + "data/localbase.xml");
                XmlNodeList elemList = xm.GetElementsByTagName("lbelem");
                for (int i = 0; i < elemList.Count; i++)
                {
                    if (elemList.Item(i).Attributes.GetNamedItem("lb_code").InnerText == code)
                    {
                        this.textBoxCode.Text = elemList.Item(i).Attributes.GetNamedItem("lb_code").InnerText;
                        if (elemList.Item(i).Attributes.GetNamedItem("lb_pcode") != null)
                            this.textBoxPatCode.Text = elemList.Item(i).Attributes.GetNamedItem("lb_pcode").InnerText;
                        this.textBoxDesc.Text = elemList.Item(i).InnerText;
                        if (elemList.Item(i).Attributes.GetNamedItem("lb_result") != null)
                        {
                            this.textBoxResult.Text = elemList.Item(i).Attributes.GetNamedItem("lb_result").InnerText;
                        }
                        // Any failure while loading photos, such as a missing lb_image attribute
                        // or image file, shows one message and skips enabling the zoom buttons.
                        try {
                            // lb_image holds file names joined by '|'; for example
                            // a.png|b.png|c.png gives three combo entries, shows a.png and sets
                            // the label to 3 фото.
                            if (elemList.Item(i).Attributes.GetNamedItem("lb_image").InnerText.Contains("|")) {
                                string[] imgArr = elemList.Item(i).Attributes.GetNamedItem("lb_image").InnerText.Split('|');
                                image1.Source = new BitmapImage(new Uri(appDir + "data/" + imgArr[0]));
                                for (int j = 0; j < imgArr.Length; j++)
                                {
                                    comboBox1.Items.Add(imgArr[j]);
                                }
                                comboBox1.SelectedValue = imgArr[0];
                                label4.Content = imgArr.Length.ToString() + " фото";
                            }
                            else
                            {
                                image1.Source = new BitmapImage(new Uri(appDir + "data/" + elemList.Item(i).Attributes.GetNamedItem("lb_image").InnerText));
                                comboBox1.Items.Add(elemList.Item(i).Attributes.GetNamedItem("lb_image").InnerText);
                                comboBox1.SelectedValue = elemList.Item(i).Attributes.GetNamedItem("lb_image").InnerText;
                                label4.Content = "1 фото";
                            }
                            button3.IsEnabled = true;
                            button4.IsEnabled = true;
                            button7.IsEnabled = true;
                        }
                        catch { MessageBox.Show("Фото не найдено"); }
                    }
                }
            }
            else {
                // The upper bound of Random.Next is exclusive, so new codes are seven-digit
                // numbers from 1000000 to 9999998.
                Random rnd = new Random();
                string number = rnd.Next(1000000, 9999999).ToString();
                this.textBoxCode.Text = number;
            }
        }

        /// <summary>
        /// Sends a server image delete request for the code, then uploads each photo listed in
        /// comboBox1, saves the record locally, posts it and shows the reply before closing. A
        /// WebException at any step skips the remaining steps, so if an upload fails the record is
        /// neither saved locally nor posted.
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                new System.Net.WebClient().DownloadString("https://results-server.example/delimg.php?id=" + this.textBoxCode.Text);
                for (int n = 0; n < comboBox1.Items.Count;n++ )
                {
                    sendDataImg(appDir + "data/" + comboBox1.Items[n]);
                }

                this.saveData();
                string ret = this.sendData();
                MessageBox.Show(ret);
                this.Close();
            }
            catch (WebException ex) { MessageBox.Show("Сервер недоступен: " + ex.Message); }
        }

        /// <summary>
        /// Posts the raw bytes of one file as the request body to the image upload endpoint for the
        /// current code and returns the response text. The file is read only when image1 has a
        /// source; otherwise an empty body is sent.
        /// </summary>
        private string sendDataImg(string fileName)
        {
            byte[] byteArray = new byte[0];
            if (this.image1.Source != null)
            {
                byteArray = File.ReadAllBytes(fileName);
            }
            var host = "https://results-server.example/addimg.php?id=" + this.textBoxCode.Text;
            var webrequest = WebRequest.Create(host);
            webrequest.Method = "POST";
            webrequest.ContentType = "application/upload";
            webrequest.ContentLength = byteArray.Length;
            var dataStream = webrequest.GetRequestStream();
            dataStream.Write(byteArray, 0, byteArray.Length);
            dataStream.Close();
            var webResponse = webrequest.GetResponse();
            Console.WriteLine(((HttpWebResponse)webResponse).StatusDescription);
            dataStream = webResponse.GetResponseStream();
            var reader = new StreamReader(dataStream);
            var returnContent = reader.ReadToEnd();
            reader.Close();
            dataStream.Close();
            webResponse.Close();
            return returnContent;
        }

        /// <summary>
        /// Uses the update endpoint when editing, with uid set to the code the dialog was opened
        /// with, and the add endpoint otherwise; codes and the clinic id travel in the query
        /// string, while the description is URL-encoded in the form body. Returns the response
        /// text.
        /// </summary>
        private string sendData() {
            System.Net.WebRequest request;
            
            if (this.updateCode != "")
                request = WebRequest.Create("https://results-server.example/upd.php?id=" + this.textBoxCode.Text + "&pid=" + this.textBoxPatCode.Text + "&cid=" + this.clinikID + "&uid=" + this.updateCode);
            else 
                request = WebRequest.Create("https://results-server.example/add.php?id=" + this.textBoxCode.Text + "&cid=" + this.clinikID + "&pid=" + this.textBoxPatCode.Text);
            var postData = "desc=" + HttpUtility.UrlEncode(this.textBoxDesc.Text);
            postData += "&1=1";
            var data = Encoding.UTF8.GetBytes(postData);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = data.Length;
            var stream = request.GetRequestStream();
            stream.Write(data, 0, data.Length);
            stream.Close();
            var response = request.GetResponse();
            Console.WriteLine(((HttpWebResponse)response).StatusDescription);
            var dataStream = response.GetResponseStream();
            var reader = new StreamReader(dataStream);
            var returnContent = reader.ReadToEnd();
            reader.Close();
            dataStream.Close();
            response.Close();
            return returnContent;
        }

        /// <summary>
        /// Adds a photo: shows it, resets the zoom, copies the file into the data folder under a
        /// random number plus .png and appends that name to comboBox1.
        /// </summary>
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog op = new Microsoft.Win32.OpenFileDialog();

            if (op.ShowDialog() == true)
            {
                image1.Source = new BitmapImage(new Uri(op.FileName));
                image1.LayoutTransform = null;
                scale = 1;
                Random rnd = new Random();
                string number = rnd.Next().ToString();
                // The copied name ends in .png whatever the source format, and File.Copy throws if
                // a file with that name already exists.
                this.curImg = number + ".png";
                File.Copy(op.FileName, appDir+"data/"+this.curImg);
                comboBox1.Items.Add(this.curImg);
                comboBox1.SelectedValue = this.curImg;
                label4.Content = comboBox1.Items.Count.ToString() + " фото";
                button3.IsEnabled = true;
                button4.IsEnabled = true;
                button7.IsEnabled = true;
            }
        }

        /// <summary>
        /// Zoom factor shared by the zoom buttons; 1 means no zoom, and button2 and button7 reset
        /// it.
        /// </summary>
        private double scale = 1;
        /// <summary>
        /// Adds 0.1 to scale and applies it to a matrix taken from RenderTransform instead of the
        /// current LayoutTransform, so the zoom does not compound: with an identity
        /// RenderTransform, three clicks starting from 1 give a factor of 1.3.
        /// </summary>
        private void button4_Click(object sender, RoutedEventArgs e)
        {
            Matrix mat = image1.RenderTransform.Value;
            scale += 0.1;
            mat.ScaleAt(scale, scale, scale, scale);
            image1.LayoutTransform = new MatrixTransform(mat);
        }

        /// <summary>
        /// Subtracts 0.1 from scale and applies it the same way as button4.
        /// </summary>
        private void button3_Click(object sender, RoutedEventArgs e)
        {
            Matrix mat = image1.RenderTransform.Value;
            scale -= 0.1; 
            mat.ScaleAt(scale, scale, scale, scale);
            image1.LayoutTransform = new MatrixTransform(mat);
        }

        private void SaveToPng(FrameworkElement visual, string fileName)
        {
            var encoder = new PngBitmapEncoder();
            SaveUsingEncoder(visual, fileName, encoder);
        }

        /// <summary>
        /// Renders the element at its current actual size and 96 DPI into one frame of the given
        /// encoder and writes it to the file; any exception, such as a zero size or an unwritable
        /// path, is swallowed.
        /// </summary>
        private void SaveUsingEncoder(FrameworkElement visual, string fileName, BitmapEncoder encoder)
        {
            try
            {
                RenderTargetBitmap bitmap = new RenderTargetBitmap((int)visual.ActualWidth, (int)visual.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(visual);

                BitmapFrame frame = BitmapFrame.Create(bitmap);
                encoder.Frames.Add(frame);

                using (var stream = File.Create(fileName))
                {
                    encoder.Save(stream);
                }
            }
            catch { }
        }

        /// <summary>
        /// Saves to the local XML file only, without contacting the server.
        /// </summary>
        private void button5_Click(object sender, RoutedEventArgs e)
        {
            this.saveData();
            this.Close();
        }
        /// <summary>
        /// Builds a new lbelem from the text boxes and photo list, removes the old element with the
        /// same lb_code when editing, and appends the new element at the end of the root. An edited
        /// record therefore moves to the end of the file and of the grid.
        /// </summary>
        private void saveData() {
            // сохранение
            XmlDocument xm = new XmlDocument();
            xm.Load(appDir + "data/localbase.xml");
            XmlElement xmlElem = xm.DocumentElement;
            XmlNode xElem = xm.CreateNode(XmlNodeType.Element, "lbelem", null);
            xElem.InnerText = this.textBoxDesc.Text;
            XmlAttribute codeAttribute = xm.CreateAttribute("lb_code");
            codeAttribute.InnerText = this.textBoxCode.Text;
            xElem.Attributes.Append(codeAttribute);
            XmlAttribute pcodeAttribute = xm.CreateAttribute("lb_pcode");
            pcodeAttribute.InnerText = this.textBoxPatCode.Text;
            xElem.Attributes.Append(pcodeAttribute);
            XmlAttribute imageAttribute = xm.CreateAttribute("lb_image");
            // Joins the combo entries with '|'; for example a.png and b.png give a.png|b.png, and
            // with no photos the attribute stays empty.
            for (int i = 0; i < comboBox1.Items.Count;i++ )
            {
                if (i != 0)
                {
                    imageAttribute.InnerText+="|";
                }
                imageAttribute.InnerText+=comboBox1.Items[i];
            }
            xElem.Attributes.Append(imageAttribute);
            if (updateCode != "")
            {
                // удаляем старый
                XmlNodeList elemList = xm.GetElementsByTagName("lbelem");
                for (int i = 0; i < elemList.Count; i++)
                {
                    if (elemList.Item(i).Attributes.GetNamedItem("lb_code").InnerText == updateCode)
                    {
                        elemList[i].ParentNode.RemoveChild(elemList[i]);
                    }
                }
            }
            xmlElem.AppendChild(xElem);

            xm.Save(appDir+"data/localbase.xml");
        }

        /// <summary>
        /// Closes without saving.
        /// </summary>
        private void button6_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void button7_Click(object sender, RoutedEventArgs e)
        {
            // Resets the zoom to its original size.
            image1.LayoutTransform = null;
            scale = 1;
        }

        /// <summary>
        /// Runs after the constructor, so when editing, textBoxDesc already holds the stored text
        /// and the field template is added only when the text is empty. For example, fields A and B
        /// give A: and B:, each followed by two line breaks.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            XmlDocument xm = new XmlDocument();
            xm.Load(appDir + "data/config.xml");
            XmlNodeList elemList = xm.GetElementsByTagName("confelem");
            for (int i = 0; i < elemList.Count; i++)
            {
                // Every confelem is expected to have a TAB attribute; one without it throws here.
                if (elemList.Item(i).Attributes.GetNamedItem("TAB").InnerText == "field") {
                    fieldList.Add(elemList.Item(i).InnerText);
                }
            }
            if (textBoxDesc.Text == "") {
                for (int i = 0; i < fieldList.Count; i++)
                {
                    textBoxDesc.Text += fieldList[i]+":\r\n\r\n";
                }
            }
            // config.xml must contain an element whose id attribute is clinik_id; otherwise
            // SelectSingleNode returns null and the next line throws.
            XmlNode ClinikNode = xm.SelectSingleNode("//*[@id='clinik_id']");
            clinikID = ClinikNode.InnerText;
        }

        private void OnTimedEvent(Object source, EventArgs myEventArgs)
        {
            if (this.image1.Source != null)
            {
            }
        }

        private void comboBox1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Shows the selected photo from the data folder; SelectedItem must not be null when
            // this runs.
            image1.Source = new BitmapImage(new Uri(appDir + "data/" + (sender as ComboBox).SelectedItem.ToString()));
        }
    }
}

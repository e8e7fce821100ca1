/*
 * Downloads a JSON announcement with TagID and Text fields and shows it in a panel; it loads once
 * on Loaded and again on each refresh. Any failure replaces the title and content with an error
 * text.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;

namespace MinecraftConnectTool.Views.Pages
{
    public partial class CloudAnnouncementPanel : UserControl
    {
        /// <summary>
        /// Shared by all instances; the 5-second timeout applies to every request made through it.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5)
        };

        public event EventHandler CloseRequested;

        public CloudAnnouncementPanel(string tagId)
        {
            InitializeComponent();

            // Shows the tag passed in until a successful response replaces it with the server's
            // TagID.
            TitleText.Text = "重要云公告|TagID:" + tagId;

            Loaded += (s, e) => LoadAnnouncementAsync();
        }

        private async Task LoadAnnouncementAsync()
        {
            try
            {
                string responseText = await _httpClient.GetStringAsync("https://api.connecttool.example/PanelAlert");

                JObject json = JObject.Parse(responseText);
                string tagId = json.Value<string>("TagID") ?? "未获取";
                string text = json.Value<string>("Text") ?? "暂无公告内容";

                // Turns each literal backslash-n two-character sequence in the text into a real
                // line break.
                text = text.Replace("\\n", Environment.NewLine);

                this.Dispatcher.Invoke(() =>
                {
                    TitleText.Text = "重要云公告|TagID:" + tagId;
                    AlertContent.Text = text;
                });
            }
            catch (Exception ex)
            {
                // Covers timeouts, HTTP errors and invalid JSON alike, showing the exception
                // message under the failure notice.
                this.Dispatcher.Invoke(() =>
                {
                    TitleText.Text = "重要云公告|获取失败";
                    AlertContent.Text = "公告获取失败\n" + ex.Message;
                });
            }
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            AlertContent.Text = "正在刷新公告...";
            LoadAnnouncementAsync();
        }
    }
}

/*
 * Binds a device to an account. The constructor fills the ID box from the saved value. Click_Bind
 * checks that both boxes are filled, posts the ID and code to the bind service, and reads the JSON
 * reply into Response. Only a reply with code 1 and msg "success" saves both values, closes the
 * window, raises CallBack and then shows a confirmation.
 */
using DRATARO.DataBase;
using DRATARO.Utils;
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Input;

namespace DRATARO
{
    /// <summary>
    /// LoginWindow.xaml 的交互逻辑
    /// </summary>
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Raised after a successful binding, once the window has already closed; with no handler
        /// attached, nothing is raised.
        /// </summary>
        public event CallBackWindowDelegate CallBack;
        public LoginWindow()
        {
            this.InitializeComponent();

            string id = SharedPreferences.getInstance().get("deviceid");

            // Fills the ID box from the saved value unless it is the literal string "null"; the
            // code box always starts empty.
            if(id != "null")
            {
                this.TextBox_Id.Text = id;
            }
        }

        private void Click_Close(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }
        private void Click_Bind(object sender, RoutedEventArgs e)
        {
            
            string id = this.TextBox_Id.Text;
            string code = this.TextBox_Code.Text;

            if (id == null || id == "")
            {
                MessageBox.Show("设备ID不能为空！");
                return;
            }

            if (code == null || code == "")
            {
                MessageBox.Show("验证码不能为空！");
                return;
            }

            string url = HttpTool.Service("https://device-service.example/api.php/ftl/device/binddevice");
            Dictionary<string, Object> map = new Dictionary<string, Object>();
            map.Add("deviceid", id);
            map.Add("code", code);
            // The reply handler uses the id and code captured here, so the values saved are the
            // ones sent, even if the boxes change meanwhile.
            HttpTool.Post(url, map, new Response(delegate (String result)
            {
                try
                {
                    Console.WriteLine("result:" + result);
                    JavaScriptSerializer Serializer = new JavaScriptSerializer();
                    Response<object> res = Serializer.Deserialize<Response<object>>(result);

                    int resultCode = res.code;
                    // Reply codes other than 1 show no message; with code 1, any msg other than
                    // "success" reports a wrong ID or code.
                    switch (resultCode)
                    {
                        case 0:
                            break;
                        case 1:
                            if (res.msg == "success")
                            {
                                SharedPreferences.getInstance().put("deviceid", id);
                                SharedPreferences.getInstance().put("devicecode", code);

                                //设备绑定成功
                                Close();
                                if (CallBack != null)
                                {
                                    CallBack();
                                }

                                MessageBox.Show("绑定成功！");
                            }
                            else
                            {
                                //设备绑定失败
                                MessageBox.Show("绑定失败，设备ID或验证码错误！");
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // A reply that fails to parse, or any failure in the handler, is only written
                    // to the console and the user sees nothing.
                    Console.WriteLine("post err:" + ex.Message);
                }
            }));

        }

        /// <summary>
        /// Shape of the JSON reply; data is filled in but not read here.
        /// </summary>
        private class Response<T>
        {
            public int code { get; set; }
            public string msg { get; set; }
            public T data { get; set; }
        }
    }
}

/*
 * Captures the startup arguments into a static property that the main window reads, leaving it
 * null when none are given; also defines a small class holding a COM port number.
 */
using System.Configuration;
using System.Windows;

namespace vduinowriter
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        public static string[] CommandLineArgs { get; private set; }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            if (e.Args.Length == 0)
            {
                return;
            }
            CommandLineArgs = e.Args;            
        }

    }

    public class Setting
    {
        private int _comport;
        public int comport { get { return _comport; } set { _comport = value; } }
    }

}

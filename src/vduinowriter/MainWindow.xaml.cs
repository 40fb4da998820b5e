/*
 * Writes firmware images to a board by running esptool.exe as a child process over a serial port.
 * The COM port comes from a native lookup by USB VID/PID, or the user types it; the file paths
 * come from file dialogs or from the -f and -s startup options. A write starts from the button or
 * from -x. It checks the inputs, then runs up to two esptool passes on a worker task and streams
 * their output into logText. The _writing and _threadExit flags link the button to that task: a
 * click during a write asks to abort, and the task then kills the running process.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Input;
using System.Threading.Tasks;


namespace vduinowriter
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        public const string TITLE = "V-duino Writer";
        public const string ARDUINO_IDE_PATH = "Arduino\\";
        public const string ESPTOOL_EXE_FNAME = "esptool.exe";

        private string _binPath;
        private string _spiPath;

        private string _logText;

        /// <summary>
        /// Options are matched as whole arguments and are case-sensitive; -f and -s take the
        /// following argument as their path.
        /// </summary>
        private const string OPT_DIRECT_WRITE = "-x";
        private const string OPT_SET_FIRMWARE_FILE = "-f";
        private const string OPT_SET_SPI_FILE = "-s";
        private const string OPT_CLOSE_AFTER_WRITE = "-c";

        /// <summary>
        /// Zero means no port has been found or entered yet, and validComport rejects it.
        /// </summary>
        private int _comport = 0;

        private const string INO_BIN_FILE_EXT = "INO.BINファイル(.ino.bin)|*.ino.bin";
        private const string SPIFFS_BIN_FILE_EXT = "SPIFFS.BINファイル(.spiffs.bin)|*.spiffs.bin";

        /// <summary>
        /// Returns a pointer to a native integer array, which getSerialPortList reads as port
        /// numbers up to the first zero.
        /// </summary>
        [DllImport("COMList.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern System.IntPtr GetCOMListFromVID_PID(int VID, int PID);


        // WriteButtonのボタンテキスト
        public bool isWriting
        {
            // True while no transfer runs. The empty setter means bindings only read it, and
            // writeThread raises its change notification by name.
            get { return !_writing; }
            set { }
        }
        public string sendBtnText
        {
            get
            {
                // The label switches to the abort text while _writing is set, and it is refreshed
                // together with isWriting.
                if (_writing)
                {
                    return "中断";
                }
                return "転送";
            }
            set { }
        }

        // 転送するBin
        public string binPath
        {
            get { return _binPath; }
            set
            {
                _binPath = value;
                // Raising the notification lets bound controls show paths that were set from the
                // command line or a file dialog.
                NotifyPropertyChanged("binPath");
            }
        }

        // Spi
        public string spiPath
        {
            get { return _spiPath; }
            set
            {
                _spiPath = value;
                NotifyPropertyChanged("spiPath");
            }
        }
        // ログ
        public string logText
        {
            get { return _logText; }
            set
            {
                // Every append in addLogTextLine goes through this setter, so each output line
                // refreshes the bound log view.
                _logText = value;
                NotifyPropertyChanged("logText");
            }
        }
        // 書き込み後に終了するか
        public bool closeAfterWrite { get; set; }

        // プロパティ変更通知
        public event PropertyChangedEventHandler PropertyChanged;

        // プロパティ変更通知
        private void NotifyPropertyChanged(string propertyName = "")
        {
            // No handler exists until something subscribes, so notifications raised before that
            // are dropped.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public int comport
        {
            get { return _comport; }
            set {
                _comport = value;
                NotifyPropertyChanged("comport");
            }
        }
        public MainWindow()
        {
            InitializeComponent();


            // Bindingの🔰
            this.DataContext = this ;


            // COMポートを取得(downloadToolから?)
            getCOMPath(ref _comport);
            
            // 引数
            var args = App.CommandLineArgs;
            // CommandLineArgs stays null when the app starts without arguments, so the null check
            // must come before the length check.
            if (args != null && args.Length > 0)
            {

                // コマンドラインオプションで転送方法を設定した場合\r書き込み開始
                bool directWrite = false;
                {
                    // 引数取得
                    {
                        // https://ja.stackoverflow.com/questions/189/%E3%82%B3%E3%83%9E%E3%83%B3%E3%83%89%E3%83%A9%E3%82%A4%E3%83%B3%E5%BC%95%E6%95%B0%E3%81%B8-vista-%E4%BB%A5%E9%99%8D%E3%81%AE%E6%99%82%E3%82%92wpf%E3%82%AA%E3%83%97%E3%82%B7%E3%83%A7%E3%83%B3%E3%81%AE%E6%8C%87%E5%AE%9A%E6%96%B9%E6%B3%95%E3%81%8C%E5%88%86%E3%81%8B%E3%82%89%E3%81%AA
                        var index = Array.IndexOf(args, OPT_DIRECT_WRITE);
                        if (index >= 0)
                        {
                            Console.WriteLine("Direct write");
                            directWrite = true;
                        }
                    }
                    {
                        // https://ja.stackoverflow.com/questions/189/%E3%82%B3%E3%83%9E%E3%83%B3%E3%83%89%E3%83%A9%E3%82%A4%E3%83%B3%E5%BC%95%E6%95%B0%E3%81%B8-vista-%E4%BB%A5%E9%99%8D%E3%81%AE%E6%99%82%E3%82%92wpf%E3%82%AA%E3%83%97%E3%82%B7%E3%83%A7%E3%83%B3%E3%81%AE%E6%8C%87%E5%AE%9A%E6%96%B9%E6%B3%95%E3%81%8C%E5%88%86%E3%81%8B%E3%82%89%E3%81%AA
                        var index = Array.IndexOf(args, OPT_CLOSE_AFTER_WRITE);
                        if (index >= 0)
                        {
                            Console.WriteLine("Direct write");
                            closeAfterWrite = true;
                        }
                    }
                    {
                        var index = Array.IndexOf(args, OPT_SET_FIRMWARE_FILE);
                        // The path is the element right after -f, and a trailing -f with nothing
                        // after it is ignored. Example: {"-f", "a.ino.bin", "-x"} sets binPath to
                        // a.ino.bin.
                        if (index >= 0 && args.Length > index + 1)
                        {
                            Console.WriteLine("set firmware file");
                            binPath = args[index + 1];
                        }
                        
                    }
                    {
                        var index = Array.IndexOf(args, OPT_SET_SPI_FILE);
                        if (index >= 0 && args.Length > index + 1)
                        {
                            Console.WriteLine("set spi file");
                            spiPath = args[index + 1];
                        }

                    }
                }
                
                // コマンドラインオプションで転送方法を設定した場合\r書き込み開始
                if ( directWrite )
                {
                    // Runs only after all options are read, so -x works in any position relative
                    // to -f, -s and -c. With -c, the window also closes if validation fails.
                    writeStart();
                }
                
            }


            
            
        }

        /// <summary>
        /// Writes comport only when a port is found; on failure the caller's value is kept and
        /// false is returned. Because the field is passed by ref, the write skips the comport
        /// setter and raises no notification.
        /// </summary>
        static public bool getCOMPath(ref int comport)
        {
            var comport_result = getSerialPortList();
            if ( comport_result > 0)
            {
                comport = comport_result ;
                return true;
            }
            else
            {
                return false;
            }

        }
        /// <summary>
        /// Only the firmware file is required here; the SPIFFS file is optional and writeThread
        /// skips its pass when it is empty.
        /// </summary>
        private bool validWrite()
        {
            // BINファイルチェック
            if(string.IsNullOrEmpty(binPath))
            {
                System.Windows.MessageBox.Show("BINファイルが指定されていません。", TITLE, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // COMポートチェック
            if (!validComport())
            {
                System.Windows.MessageBox.Show("COMポートが正しく指定されていません。", TITLE, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Shared by the send button and the -x option. If validation fails and closeAfterWrite is
        /// set, the window closes without writing; on success, closing is left to writeThread.
        /// </summary>
        private void writeStart()
        {
            if (validWrite())
            {
                writeThread();
            }else
            {
                if (closeAfterWrite)
                {
                    Close();
                }
            }
        }


        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // A click during a write only sets the abort flag. The worker loop sees it within one
            // 33 ms poll, kills esptool and reports the abort.
            if (_writing)
            {
                _threadExit = true;
                return;
            }
            writeStart();
        }
        private bool _threadExit { get; set; }
        private bool _writing { get; set; }

        private void Proc_Exited(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// Uses the assembly location rather than the current directory, so esptool runs from the
        /// app's own folder however the app was launched.
        /// </summary>
        private string execDirectory()
        {
            // 実行ファイルの場所を取得
            return System.IO.Path.GetDirectoryName(
                System.Reflection.Assembly.GetExecutingAssembly().Location
            );
        }


        private void addLogTextLine( string s)
        {
            // Each entry ends with a single newline. A null line from the process handlers adds an
            // empty line.
            logText += s  +"\n";
        }

        // コマンドライン引数に埋め込むパスから引用符を除去
        private static string quotePath(string path)
        {
            // Example: C:\my dir\a.ino.bin becomes "C:\my dir\a.ino.bin", so a path with spaces
            // stays one argument. Embedded quotes are removed, and null gives an empty quoted
            // string.
            return @"""" + (path ?? "").Replace("\"", "") + @"""";
        }

        /// <summary>
        /// Declared async void, so callers get control back at the await while the transfer goes
        /// on. Every exception inside the task is caught there, so the code after the await always
        /// runs and resets the flags.
        /// </summary>
        private async void writeThread()
        {
            // The flags are set and announced before the task starts, so the button turns into an
            // abort button at once and a second click cannot start another write.
            _threadExit = false;
            _writing = true;
            NotifyPropertyChanged("isWriting");
            NotifyPropertyChanged("sendBtnText");
            await Task.Run(() =>
            {
                try
                {
                    
                    // The log is cleared at the start of each run, so it shows only the current
                    // transfer.
                    logText = "";

                    addLogTextLine("転送を開始します。");
                    
                    Process proc = new Process();
                    proc.StartInfo.FileName = ESPTOOL_EXE_FNAME;
                    // Example with comport 3: -cp COM3 -cd nodemcu -cb 115200 -ca 0x00000 -cf
                    // "<bin path>", which writes the firmware image at address 0.
                    string args = "-cp COM" + comport + " -cd nodemcu -cb 115200 -ca 0x00000 -cf " + quotePath(binPath);
                    proc.StartInfo.WorkingDirectory = execDirectory();
                    proc.StartInfo.Arguments = args;
                    proc.StartInfo.CreateNoWindow = true;
                    proc.StartInfo.UseShellExecute = false;
                    proc.EnableRaisingEvents = true;
                    //プロセス終了時に呼ぶイベントハンドラ
                    proc.Exited += new EventHandler(Proc_Exited);
                    //イベントハンドラを追加（ErrorDataReceivedイベント）
                    proc.ErrorDataReceived += new System.Diagnostics.DataReceivedEventHandler(Proc_ErrorDataReceived);
                    //イベントハンドラを追加（OutputDataReceivedイベント)
                    proc.OutputDataReceived += new System.Diagnostics.DataReceivedEventHandler(Proc_OutputDataReceived);
                    //標準出力・エラー出力のリダイレクトの設定
                    proc.StartInfo.RedirectStandardError = true;
                    // Both streams must be redirected, with UseShellExecute false, for the
                    // BeginOutputReadLine and BeginErrorReadLine calls to feed the data handlers.
                    proc.StartInfo.RedirectStandardOutput = true;
                    //プロセスの起動
                    proc.Start();
                    // 出力の非同期受信スタート(これを入れないとイベントが発生しない)
                    proc.BeginOutputReadLine();
                    // エラー出力の非同期受信スタート
                    proc.BeginErrorReadLine();

                    // 出力待ち、ウインドウ消えないように
                    while (!proc.HasExited)
                    {
                        // スレッドを終了
                        if (_threadExit)
                        {
                            // The process is killed before the throw so the tool stops. The throw
                            // skips the exit-code check and the second pass and goes to the catch
                            // below.
                            proc.Kill();
                            throw new Exception("中断しました。");
                        }
                        // Polling instead of a blocking wait lets the abort flag be checked every
                        // 33 ms.
                        System.Threading.Thread.Sleep(33);
                    }
                    proc.CancelOutputRead();
                    proc.CancelErrorRead();

                    // 結果チェック
                    int nErrorCode = proc.ExitCode;
                    // Any nonzero exit code ends the run, so the SPIFFS image is written only
                    // after the firmware pass succeeds.
                    if (nErrorCode != 0)
                    {
                        // 失敗
                        throw new Exception("binファイルの転送が異常終了しました(コード:" + proc.ExitCode + ")");
                    }

                    // 2つめのファイルのアップロード
                    if ( !string.IsNullOrEmpty(spiPath))
                    {
                        // A fresh Process goes through the same steps as the first pass, but
                        // writes the SPIFFS image at 0x00100000 and uses its own error message.
                        proc = new Process();
                        proc.StartInfo.FileName = ESPTOOL_EXE_FNAME;
                        args = "-cp COM" + comport + " -cd nodemcu -cb 115200 -ca 0x00100000 -cf " + quotePath(spiPath);
                        proc.StartInfo.WorkingDirectory = execDirectory();
                        proc.StartInfo.Arguments = args;
                        proc.StartInfo.CreateNoWindow = true;
                        proc.StartInfo.UseShellExecute = false;
                        proc.EnableRaisingEvents = true;
                        //プロセス終了時に呼ぶイベントハンドラ
                        proc.Exited += new EventHandler(Proc_Exited);
                        //イベントハンドラを追加（ErrorDataReceivedイベント）
                        proc.ErrorDataReceived += new System.Diagnostics.DataReceivedEventHandler(Proc_ErrorDataReceived);
                        //イベントハンドラを追加（OutputDataReceivedイベント)
                        proc.OutputDataReceived += new System.Diagnostics.DataReceivedEventHandler(Proc_OutputDataReceived);
                        //標準出力・エラー出力のリダイレクトの設定
                        proc.StartInfo.RedirectStandardError = true;
                        proc.StartInfo.RedirectStandardOutput = true;
                        //プロセスの起動
                        proc.Start();
                        // 出力の非同期受信スタート(これを入れないとイベントが発生しない)
                        proc.BeginOutputReadLine();
                        // エラー出力の非同期受信スタート
                        proc.BeginErrorReadLine();

                        // 出力待ち、ウインドウ消えないように
                        while (!proc.HasExited)
                        {
                            // スレッドを終了
                            if (_threadExit)
                            {
                                proc.Kill();
                                throw new Exception("中断しました。");
                            }
                            System.Threading.Thread.Sleep(33);
                        }
                        proc.CancelOutputRead();
                        proc.CancelErrorRead();

                        // 結果チェック
                        nErrorCode = proc.ExitCode;
                        if (nErrorCode != 0)
                        {
                            // 失敗
                            throw new Exception("spiファイルの転送が異常終了しました(コード:" + proc.ExitCode + ")");
                        }
                    }

                    // Reached only when every requested pass exited with code 0.
                    addLogTextLine("転送が完了しました。");
                    System.Windows.MessageBox.Show("転送が完了しました。", TITLE, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception error)
                {
                    // Failures, aborts and launch errors all end here, with the message added to
                    // the log and shown in a warning box.
                    addLogTextLine(error.Message);
                    System.Windows.MessageBox.Show(error.Message, TITLE, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            });


            // Runs after the task ends by any path and restores the button. With -c, the window
            // closes after success, failure or abort alike.
            _writing = false;
            NotifyPropertyChanged("isWriting");
            NotifyPropertyChanged("sendBtnText");

            if (closeAfterWrite){
                Close();
            }
        }


        //OutputDataReceivedイベントハンドラ
        void Proc_OutputDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            // Called for each line of esptool standard output while reading is active, and adds
            // the line to the shared log.
            addLogTextLine(e.Data);
            Console.WriteLine(e.Data);
        }

        //ErrorDataReceivedイベントハンドラ
        void Proc_ErrorDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            // Error-stream lines go into the same log, so both streams appear in the order they
            // arrive.
            addLogTextLine(e.Data);
            Console.Write(e.Data);
        }

        /// <summary>
        /// Opens a picker limited to .ino.bin files, starting from the folder and file name of the
        /// current binPath.
        /// </summary>
        private void Button_Click_2(object sender, System.Windows.RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog ofd = new Microsoft.Win32.OpenFileDialog();
            ofd.FilterIndex = 1;

            ofd.Filter = INO_BIN_FILE_EXT;

            // フォルダ名とファイル名の設定
            try
            {
                // 現在設定されているファイルのパスから、フォルダ名抜きファイル名を取得
                ofd.InitialDirectory = System.IO.Path.GetDirectoryName(binPath);
                ofd.FileName = System.IO.Path.GetFileName(binPath);
            }
            catch (Exception error)
            {
                // Errors from parsing the current path are only written to the console, so the
                // dialog still opens with its defaults.
                Console.WriteLine(error.Message);
            }

            // ShowDialog returns a nullable bool, so comparing with true treats both cancel and
            // null as no choice.
            if (ofd.ShowDialog() == true)
            {
                // OPENにクリックされたとき
                binPath = ofd.FileName;
            }
        }

        /// <summary>
        /// Same as the firmware picker, but for .spiffs.bin files and spiPath.
        /// </summary>
        private void Button_Click_3(object sender, System.Windows.RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog ofd = new Microsoft.Win32.OpenFileDialog();
            ofd.FilterIndex = 1;

            ofd.Filter = SPIFFS_BIN_FILE_EXT;

            
            // フォルダ名とファイル名の設定
            try
            {
                // 現在設定されているファイルのパスから、フォルダ名抜きファイル名を取得
                ofd.InitialDirectory = System.IO.Path.GetDirectoryName(spiPath);
                ofd.FileName = System.IO.Path.GetFileName(spiPath);
            }
            catch (Exception error)
            {
                Console.WriteLine(error.Message);
            }

            if (ofd.ShowDialog() == true)
            {
                // OPENにクリックされたとき
                spiPath = ofd.FileName;
            }
        }

        /*------------------------------------
         *  Serial Port List
        ------------------------------------*/
        // 最初に見つかったSerialPortの番号を取得
        static int getSerialPortList()
        {

            // Only the first entry decides the result: a nonzero value is returned, and a zero
            // means no device, which gives -1. Example: {4, 9, 0, …} returns 4.
            int[] comlist = new int[256];

            // VID,PID 両方一致するCOMポート番号を取得
            Marshal.Copy(GetCOMListFromVID_PID(0x10C4, 0xEA60), comlist, 0, 255);

            // 最初のCOMポート番号を返す
            foreach (int com in comlist)
            {
                // 終了
                if (com == 0) break;

                return com;
            }

            // -1 fails the greater-than-zero test in getCOMPath, so the stored port stays
            // unchanged.
            return -1;

        }

        private void Button_Click_getcom(object sender, RoutedEventArgs e)
        {
            // The ref write skips the comport setter, so the notification is raised here by hand
            // to update the bound box.
            if (getCOMPath(ref _comport))
            {
                NotifyPropertyChanged("comport");
            }
            else
            {
                // Shown when the lookup finds no matching device; the previous port number stays
                // in place.
                System.Windows.MessageBox.Show("接続されているV-duinoが見つかりませんでした。", TITLE, MessageBoxButton.OK, MessageBoxImage.Warning);

            }
        }

        /*------------------------------------
         *  入力制限
        ------------------------------------*/

        // 入力時のイベント
        private void textBoxPrice_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // 入力値テスト
            e.Handled = !new Regex("[0-9]").IsMatch(e.Text);
        }

        // 貼り付けの禁止
        private void textBoxPrice_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // inputが貼り付け
            if (e.Command == ApplicationCommands.Paste)
            {
                // Paste is blocked because the text-input filter sees only typed text, so pasted
                // characters would skip the digit check.
                e.Handled = true; // 入力無効
            }
        }

        private bool validComport()
        {
            // 範囲外チェック
            if (comport <= 0 || comport > 255)
            {
                // The valid range is 1 to 255. 0 means no port was found or entered, and anything
                // above 255 is refused.
                System.Windows.MessageBox.Show("COMポート番号は1～255の範囲で設定してください。", "", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            return true;
        }
    }
}

/*
 * Keeps a local copy of the player program up to date and then starts it. The constructor clears a
 * temporary download folder. It then either fetches the player archive at once or first checks the
 * installed version against a version file fetched from the server. Both paths chain through
 * asynchronous WebClient completion handlers. The version handler chooses between installing and
 * finishing, and the archive handler extracts, swaps in the player folder and calls Finish, which
 * starts the executable and closes the window.
 */
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace Uniplayer_Launcher
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Read from appSettings, with the fallback used only when the key is absent; file names
        /// are appended after a slash, e.g. base + "/uniplayer_version.json".
        /// </summary>
        private static readonly string SERVER_PATH = System.Configuration.ConfigurationManager.AppSettings["SERVER_PATH"] ?? "https://player-updates.example/Player_PC";

        private const string DOWNLOAD_TEMP_NAME = "Download_temp";
        private const string PLAYER_FILE_NAME = "uniplayer.exe";
        private const string PLAYER_DIRECTORY_NAME = "Uniplayer";
        private const string PLAYER_ZIP_NAME = "Uniplayer.zip";
        private const string PLAYER_VERSION_FILE_NAME = "uniplayer_version.json";

        /// <summary>
        /// A chain starting from zero is abandoned once the counter exceeds this, so it makes at
        /// most 11 tries before a message is shown.
        /// </summary>
        private const int MAX_TRY_CNT = 10;

        private string m_strTempPath;
        private string m_strAppStartPath;
        private string m_strPlayerDirPath;
        private string m_strPlayerPath;

        //json파일
        private float m_cur_Player_Version;

        /// <summary>
        /// Set to zero once and only incremented, so version and archive retries share one budget:
        /// if the version file took three tries, the archive has eight left.
        /// </summary>
        private int m_nTryCnt;

        public MainWindow()
        {
            //ssl 통신 TLS 1.1/1.2를 사용하도록 한다.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            InitializeComponent();

            m_strAppStartPath = System.AppDomain.CurrentDomain.BaseDirectory;

            m_strTempPath = Path.Combine(m_strAppStartPath, DOWNLOAD_TEMP_NAME);
            m_strPlayerDirPath = Path.Combine(m_strAppStartPath, PLAYER_DIRECTORY_NAME);
            m_strPlayerPath = Path.Combine(m_strPlayerDirPath, PLAYER_FILE_NAME);

            //기존 다운로드를 제거하고, 초기화
            if (Directory.Exists(m_strTempPath))
                Directory.Delete(m_strTempPath, true);

            // Directory.Delete can return before the folder is actually gone, so this waits before
            // creating it again.
            while (Directory.Exists(m_strTempPath))
                Thread.Sleep(1000);

            Directory.CreateDirectory(m_strTempPath);

            m_nTryCnt = 0;

            //uniplayer가 설치되어 있지 않다면, 다운로드를 수행한다.
            if (!File.Exists(m_strPlayerPath))
                DownloadPlayer();
            //uniplayer가 설치되어 있다면, 버전을 체크한다.
            else
                CheckVersion();
        }

        private void CheckVersion()
        {
            string version_path = Path.Combine(m_strPlayerDirPath, PLAYER_VERSION_FILE_NAME);

            //uniplayer가 설치되어 있다면 버전을 확인한다.
            if (!File.Exists(version_path))
                DownloadPlayer();
            else
            {
                //로컬에 설치된 버전 확인
                m_cur_Player_Version = GetVersionFromJsonFile(version_path);

                // The comparison with the server version happens later, in
                // DownloadVersionFile_Completed, once the asynchronous download ends.
                DownloadVersionFile();
            }
        }

        /// <summary>
        /// Returns 0 when the "version" key is missing or not convertible; only that read is
        /// guarded, so text that is not valid JSON throws from Parse.
        /// </summary>
        private float GetVersionFromJsonFile(string path)
        {
            var obj = JObject.Parse(File.ReadAllText(path));
            float version = 0f;
            try
            {
                version = obj["version"].ToObject<float>();
            }
            catch
            {
                version = 0f;
            }

            return version;
        }

        //버전정보를 다운로드 받는다.
        private void DownloadVersionFile()
        {
            m_nTryCnt++;
            string server_version_file_path = string.Format("{0}/{1}", SERVER_PATH, PLAYER_VERSION_FILE_NAME);
            string local_version_file_path = Path.Combine(m_strTempPath, PLAYER_VERSION_FILE_NAME);

            try
            {
                System.Net.WebClient cli = new System.Net.WebClient();
                //s3에서 파일 다운로드
                cli.DownloadFileCompleted += DownloadVersionFile_Completed;
                // Returns at once; success, failure and cancellation all arrive in
                // DownloadVersionFile_Completed, which retries through this method.
                cli.DownloadFileAsync(new Uri(server_version_file_path), local_version_file_path);
            }
            catch (Exception e)
            {
                if (m_nTryCnt > MAX_TRY_CNT)
                {
                    MessageBox.Show(e.Message);
                }
                else
                    DownloadVersionFile();
            }

        }

        //버전 파일 다운로드 완료.
        private void DownloadVersionFile_Completed(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            ((System.Net.WebClient)sender).Dispose();
            if (e.Cancelled || e.Error != null)
            {
                if (m_nTryCnt > MAX_TRY_CNT)
                    MessageBox.Show("에러");
                else
                    DownloadVersionFile();
                return;
            }

            string local_version_path = Path.Combine(m_strTempPath, PLAYER_VERSION_FILE_NAME);

            if (!File.Exists(local_version_path))
            {
                if (m_nTryCnt > MAX_TRY_CNT)
                    MessageBox.Show("버전 확인에 실패 했습니다.");
                else
                    DownloadVersionFile();
                return;
            }

            float server_version = GetVersionFromJsonFile(local_version_path);

            // Example: installed 1.2 against server 1.3 installs the archive, while an equal or
            // lower server version goes straight to Finish; a local file without a usable version
            // reads as 0.
            if (m_cur_Player_Version < server_version)
                DownloadPlayer();
            else
                Finish();               
        }


        //Player실행 파일을 다운로드 받는다.
        private void DownloadPlayer()
        {
            // Counts one attempt on the shared counter; every outcome comes back through
            // DownloadFile_Completed, which calls this method again to retry.
            m_nTryCnt++;
            string server_zip_path = string.Format("{0}/{1}", SERVER_PATH, PLAYER_ZIP_NAME);
            string local_zip_path = Path.Combine(m_strTempPath, PLAYER_ZIP_NAME);

            DownloadFile(local_zip_path, server_zip_path);
        }

        //프로젝트를 다운로드 받는다.
        private void DownloadFile(string local_path, string server_path)
        {

            try
            {
                System.Net.WebClient cli = new System.Net.WebClient();
                //다운로드 진행 사항 표시
                cli.DownloadProgressChanged += DownloadProgressChanged;

                //s3에서 파일 다운로드
                cli.DownloadFileCompleted += DownloadFile_Completed;
                cli.DownloadFileAsync(new Uri(server_path), local_path);
            }
            catch (Exception e)
            {
                if (m_nTryCnt > MAX_TRY_CNT)
                {
                    MessageBox.Show(e.Message);
                }
                else
                {
                    DownloadPlayer();
                }

            }

        }

        //다운로드 진행상황 표시
        private void DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            // Example: 5,242,880 of 10,485,760 bytes shows "5.0MB / 10.0MB". The WebClient was
            // started on the UI thread, so this handler runs there and can update the controls
            // directly.
            ProgressLabel.Content = string.Format("Download...{0}% ({1}MB / {2}MB)", e.ProgressPercentage, (e.BytesReceived / 1024f / 1024f).ToString("0.0"), (e.TotalBytesToReceive / 1024f / 1024f).ToString("0.0"));
            DownloadProgressBar.Value = e.ProgressPercentage;
        }

        //프로잭트 파일 다운로드 완료.
        private void DownloadFile_Completed(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            ((System.Net.WebClient)sender).Dispose();
            if (e.Cancelled || e.Error != null)
            {
                if (m_nTryCnt > MAX_TRY_CNT)
                {
                    MessageBox.Show(e.Error.Message);
                }
                else {  
                    DownloadPlayer();
                }
                return;
            }

            ProgressLabel.Content = string.Format("Inatall...");

            string unzip_path = Path.Combine(m_strTempPath, PLAYER_DIRECTORY_NAME);

            FastZip fz = new FastZip();
            // Extracting into a temporary subfolder first means an exception here leaves the
            // installed player folder untouched.
            fz.ExtractZip(Path.Combine(m_strTempPath, PLAYER_ZIP_NAME), unzip_path, null);

            //기존 다운로드를 제거하고, 초기화
            if (Directory.Exists(m_strPlayerDirPath))
                Directory.Delete(m_strPlayerDirPath, true);

            // Directory.Move needs the destination not to exist, so this waits until the old
            // player folder has really disappeared.
            while (Directory.Exists(m_strPlayerDirPath))
                Thread.Sleep(1000);

            Directory.Move(unzip_path, m_strPlayerDirPath);
            
            Finish();
        }

        /// <summary>
        /// Reached only once the installed version is current or a new one is in place.
        /// </summary>
        void Finish()
        {
            //Project 실행
            Process.Start(m_strPlayerPath);

            //앱을 종료한다.
            this.Close();
        }
    }
}

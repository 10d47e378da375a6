/*
 * Runs an ffmpeg executable as a child process with a given argument string, waiting until it
 * exits and raising an exception on a nonzero exit code. exeFfmpeg finds the executable, and if no
 * path is set it falls back to an ffmpeg folder beside the application. exeFfmpegAsync and toMP3
 * run exeFfmpeg on a thread-pool task, so any failure reaches the caller through the returned
 * Task. toMP3 builds an MP3 conversion argument string and passes each value through quoteArg.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace jp.seldarix.chopli.FfmpegController
{
    /// <summary>
    /// ffmpeg実行クラス
    /// </summary>
    public class FfmpegController
    {
        /// <summary>
        /// ffmpeg.exeまでのパス
        /// 未指定時はOFが配置されるパスを利用する。
        /// </summary>
        public string path_ffmpeg;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public FfmpegController()
        {

        }

        /// <summary>
        /// ffmpeg.exeを実行する
        /// 変換後の完了を待ちます
        /// </summary>
        /// <param name="option">ffmpegに渡すコマンドライン引数</param>
        
        public void exeFfmpeg(string option)
        {
            try
            {
                // 実行ファイルのあるフォルダ
                string path_project = Application.StartupPath;

                //path_ffmpegが設定されていない場合はOFの方を向いているものとする
                if (string.IsNullOrEmpty(path_ffmpeg))
                {
                    // The fallback is written back into the field, so later calls on this instance
                    // reuse it without checking again.
                    path_ffmpeg = path_project + @"\ffmpeg\ffmpeg.exe";
                }

                // If the file is missing or the option is empty, no process starts; a message box
                // is shown and the method returns without an exception.
                if (File.Exists(path_ffmpeg) && !string.IsNullOrEmpty(option))
                {
                    Process p = new Process();

                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.RedirectStandardOutput = true;
                    p.StartInfo.RedirectStandardInput = false;
                    p.StartInfo.FileName = path_ffmpeg;
                    p.StartInfo.Arguments = option;
                    p.Start();
                    // This blocks the calling thread until ffmpeg ends, which is why the async
                    // wrappers move the call onto Task.Run.
                    p.WaitForExit();
                    // ffmpegがエラーで終了した場合は例外とする
                    if (p.ExitCode != 0)
                        throw new Exception("Ffmpegがエラーで終了しました : " + p.ExitCode);
                    p.Close();
                }
                else
                {
                    MessageBox.Show("Ffmpegが見つかりませんでした");
                }
            }
            catch (Exception e)
            {
                // エラーが発生していれば、メッセージを表示して呼び出し元へ投げ直す
                if (e.Source != null)
                    Console.WriteLine("Exception source: {0}", e.Source + " > exeFfmpeg : " + e.Message + "\n" + e.ToString());
                // Rethrowing with a bare throw keeps the original stack trace; under Task.Run the
                // exception is stored in the returned Task.
                throw;
            }
       }

        /// <summary>
        /// 非同期でffmpeg.exeを実行する
        /// </summary>
        /// <param name="option"></param>
       public Task exeFfmpegAsync(string option){
            return Task.Run(() =>
            {
                this.exeFfmpeg(option);
            }
                );
       }

       
       /// <summary>
       /// MP3に変換する
       /// </summary>
       /// <param name="inputFile">入力とするファイルへのパス</param>
       /// <param name="outputFile">出力とするファイル(.mp3)へのパス</param>
       /// <param name="ar">サンプリング周波数 default : 44100</param>
       /// <param name="ab">ビットレート default : 128</param>
       /// <param name="ac">チャンネル数 default : 2</param>
       /// <returns></returns>
       public Task toMP3(string inputFile, string outputFile, string ar = "44100", string ab = "128", string ac = "2")
       {
           // With inputFile a.wav, outputFile b.mp3 and the defaults, this gives -y -i "a.wav"
           // -acodec libmp3lame -ac "2" -ar "44100" -ab "128" -f mp3 "b.mp3"; -y makes ffmpeg
           // overwrite b.mp3 without asking.
           string option =
                "-y -i " + quoteArg(inputFile) +
                " -acodec libmp3lame" +
                " -ac " + quoteArg(ac) + " -ar " + quoteArg(ar) + " -ab " + quoteArg(ab) +
                " -f mp3" +
                " " + quoteArg(outputFile);

           return Task.Run(() =>
           {
               this.exeFfmpeg(option);
           }
                );
       }

       /// <summary>
       /// コマンドライン引数を1つの値として引用符で囲む
       /// </summary>
       private static string quoteArg(string value)
       {
           // Null becomes an empty quoted pair, and embedded quotes are removed. Trailing
           // backslashes are trimmed so they cannot escape the closing quote, so C:\out\ becomes
           // "C:\out".
           return "\"" + (value ?? "").Replace("\"", "").TrimEnd('\\') + "\"";
       }
    }
}

/*
 * Runs FfmpegController against a real ffmpeg binary at a fixed path. Each test writes a
 * one-second sine WAV into its own temporary folder. It then checks the files left on disk,
 * ffprobe's stream report, or the message box shown when the executable is missing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace jp.seldarix.chopli.FfmpegController
{
    /// <summary>
    /// 実際のffmpegでFfmpegControllerを確かめる
    /// </summary>
    public class FfmpegControllerTests
    {
        const string ffmpeg = "/usr/bin/ffmpeg";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with its own empty
        /// folder; the space in the name means paths must stay quoted inside ffmpeg arguments.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + " dir")).FullName;

        /// <summary>
        /// 1秒の音声をfileに書くffmpegの引数
        /// </summary>
        static string sine(string file) => "-v error -f lavfi -i sine=duration=1 \"" + file + "\"";

        /// <summary>
        /// Reads all of standard output before waiting for exit, so a full pipe cannot stall the
        /// child, and returns the trimmed text.
        /// </summary>
        static string run(string file, string args)
        {
            Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true });
            string output = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            return output;
        }

        [Fact]
        public async Task toMP3_convertsWithGivenValues()
        {
            string input = Path.Combine(dir, "in put.wav"), output = Path.Combine(dir, "out.mp3");
            run(ffmpeg, sine(input));
            await new FfmpegController { path_ffmpeg = ffmpeg }.toMP3(input, output, "22050", "64k", "1");
            // ffprobe prints one headerless CSV line per stream in the order codec, sample rate,
            // channels, bit rate; "64k" shows up as 64000.
            Assert.Equal("mp3,22050,1,64000", run("ffprobe", "-v error -show_entries stream=codec_name,sample_rate,channels,bit_rate -of csv=p=0 \"" + output + "\""));
        }

        [Fact]
        public async Task toMP3_faultsWhenFfmpegFails()
        {
            // The input was never created, so ffmpeg exits with an error and the returned task is
            // expected to fault.
            await Assert.ThrowsAnyAsync<Exception>(() => new FfmpegController { path_ffmpeg = ffmpeg }.toMP3(Path.Combine(dir, "missing.wav"), Path.Combine(dir, "out.mp3")));
        }

        [Fact]
        public async Task exeFfmpegAsync_writesOutput()
        {
            await new FfmpegController { path_ffmpeg = ffmpeg }.exeFfmpegAsync(sine(Path.Combine(dir, "async.wav")));
            Assert.True(File.Exists(Path.Combine(dir, "async.wav")));
        }

        [Fact]
        public void exeFfmpeg_usesDefaultPathUnderExecutableFolder()
        {
            string link = Path.Combine(Directory.CreateDirectory(Path.Combine(Application.StartupPath, "ffmpeg")).FullName, "ffmpeg.exe");
            // The controller below is built without path_ffmpeg, so the real binary is linked into
            // the default folder under the startup path.
            run("ln", "-sf " + ffmpeg + " \"" + link + "\"");
            FfmpegController controller = new FfmpegController();
            string saved = Directory.GetCurrentDirectory();
            try
            {
                // sine("out.wav") is relative, so the working directory moves to dir for the file
                // to land there; finally restores it and removes the link even if exeFfmpeg
                // throws.
                Directory.SetCurrentDirectory(dir);
                controller.exeFfmpeg(sine("out.wav"));
            }
            finally
            {
                Directory.SetCurrentDirectory(saved);
                File.Delete(link);
                Directory.Delete(Path.GetDirectoryName(link));
            }
            // The default path is built with a backslash separator after Application.StartupPath.
            Assert.Equal(Application.StartupPath + @"\ffmpeg\ffmpeg.exe", controller.path_ffmpeg);
            Assert.True(File.Exists(Path.Combine(dir, "out.wav")));
        }

        [Fact]
        public async Task exeFfmpeg_showsMessageWhenFfmpegIsMissing()
        {
            Task task = new FfmpegController { path_ffmpeg = Path.Combine(dir, "missing.exe") }.exeFfmpegAsync(sine(Path.Combine(dir, "none.wav")));
            Form box = null;
            // Polls up to 300 times at 100 ms, about 30 seconds, for the first open form.
            for (int i = 0; i < 300 && box == null; i++)
            {
                Thread.Sleep(100);
                box = Application.OpenForms.Cast<Form>().FirstOrDefault();
            }
            Assert.Contains("MessageBox", box?.GetType().Name);
            // Invoke closes the box on its own UI thread so the pending task can complete; no file
            // may be left in dir afterward.
            box.Invoke((Action)box.Close);
            await task;
            Assert.Empty(Directory.GetFiles(dir));
        }
    }
}

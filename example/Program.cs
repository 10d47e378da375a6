/*
 * Converts the file named by the first argument to MP3 at the second, waiting on toMP3 until it
 * finishes.
 */
using System;

namespace jp.seldarix.chopli.FfmpegController
{
    /// <summary>
    /// toMP3の使用例
    /// 使い方 : Example.exe INPUT OUTPUT [AR AB AC]
    /// ffmpegは既定の場所(実行ファイルのあるフォルダ\ffmpeg\ffmpeg.exe)のものを使う。
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Example.exe INPUT OUTPUT [AR AB AC]");
                return;
            }
            FfmpegController controller = new FfmpegController();
            // With fewer than five arguments the two-argument overload is used, and a lone AR or
            // AB is ignored.
            if (args.Length < 5)
                controller.toMP3(args[0], args[1]).Wait();
            else
                controller.toMP3(args[0], args[1], args[2], args[3], args[4]).Wait();
        }
    }
}

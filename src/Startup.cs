/*
 * Reads the command-line arguments, chooses between unpacking and packing, and passes the archive
 * path and target to the native wrapper, returning its result as the process exit code. Fewer than
 * three arguments ends the program at once with -1. A wrapper exception returns its own error code
 * and any other exception returns -99. In both cases the exception text is written to a log file
 * next to the executable, replacing the previous log.
 */
using System;

namespace SELROTEC.ACSystem.ACCommon.QUANEZA
{
    /// <summary>
    /// エントリポイントクラス
    /// （書庫ファイルの解凍・圧縮を行うアプリケーション）
    /// </summary>
    public class Startup
    {
        /// <summary>
        /// 引数で指定されたファイルをLHAで解凍または圧縮する
        /// </summary>
        /// <param name="args">
        /// 0：EXTRACT文字列
        /// 1：書庫ファイルのパス
        /// 2：解凍を行うディレクトリ（圧縮時は圧縮元ファイル）
        /// </param>
        /// <returns>正常終了：0、異常終了：0以外</returns>
        [System.STAThread()]
        private static int Main(string[] args)
        {
            // Every failure is turned into a numeric exit code here, so the caller always gets a
            // code instead of an unhandled exception.
            try
            {
                // コマンドライン引数をチェックする
                if (!CheckArgs(args))
                {
                    return (-1);
                }

                // バックグランドモードを指定しているかどうかの判定
                bool isBackgroundMode = IsBackgroundMode(args);

                // 解凍か？圧縮か？
                if (IsExtract(args))
                {
                    return (UNLHA32.LhaExtractArchive(args[1], args[2], isBackgroundMode));
                }
                else
                {
                    return (UNLHA32.LhaCompressArchive(args[1], args[2], isBackgroundMode));
                }
            }
            catch (UNLhaException ex)
            {
                WriteLog(ex.ToString());

                // The wrapper's negative codes, such as -10 for a missing archive, reach the
                // caller unchanged.
                return (ex.ErrorCode);
            }
            catch (Exception ex)
            {
                WriteLog(ex.ToString());

                return (-99);
            }
        }

        /// <summary>
        /// 引数の数が不足していないかをチェックする
        /// </summary>
        private static bool CheckArgs(string[] args)
        {
            // Only the number of arguments is checked here; the paths are checked later by the
            // wrapper.
            if (args == null || args.Length < 3)
            {
                return (false);
            }
            else
            {
                return (true);
            }
        }

        /// <summary>
        /// LHAが解凍を行うか？
        /// </summary>
        private static bool IsExtract(string[] args)
        {
            // Only a first argument equal to EXTRACT, ignoring case, unpacks; any other value,
            // such as an empty string, packs args[2] into args[1].
            if (string.Compare(args[0], "EXTRACT", true) == 0)
            {
                return (true);
            }
            return (false);
        }

        /// <summary>
        /// エラーログを書き込む
        /// </summary>
        /// <param name="message">エラーメッセージ</param>
        private static void WriteLog(string message)
        {
            // Logging errors are swallowed, so a failure to write the log cannot replace the exit
            // code that Main has already chosen.
            try
            {
                // ログファイルは実行ファイルのディレクトリに作成する（上書き）
                string logFile = GetExePath() + "LhaError.log";

                // FileMode.Create empties an existing log, so only the most recent error is kept.
                using(System.IO.FileStream fs = System.IO.File.Open(logFile,
                    System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    // Encoding.Default writes the text in the system's ANSI code page.
                    System.IO.StreamWriter sw
                        = new System.IO.StreamWriter(fs, System.Text.Encoding.Default);
                    sw.WriteLine(message);
                    sw.Flush();
                    sw.Close();

                    fs.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 実行ファイルのパスを返す
        /// </summary>
        private static string GetExePath()
        {
            string path = System.IO.Path.GetDirectoryName(
                System.Reflection.Assembly.GetExecutingAssembly().Location);

            // Guarantees a trailing separator so that the log file name can be appended directly.
            if (!path.EndsWith("\\"))
            {
                path = path + "\\";
            }
            return (path);
        }

        /// <summary>
        /// バックグランドモードを指定しているかどうかの判定
        /// </summary>
        private static bool IsBackgroundMode(string[] args)
        {
            foreach(string arg in args)
            {
                // Every argument is searched, so the switch may appear anywhere in the list, and
                // the first argument that contains it decides.
                int index = arg.IndexOf("backgroundmode=", StringComparison.OrdinalIgnoreCase);
                if (index >= 0)
                {
                    // Only the text false, in any case, turns background mode off:
                    // BackgroundMode=FALSE gives false, while backgroundmode=no gives true.
                    return (!arg.Substring(index + "backgroundmode=".Length)
                        .Equals("false", StringComparison.OrdinalIgnoreCase));
                }
            }

            // Without the switch, background mode is on by default.
            return (true);
        }
    }
}

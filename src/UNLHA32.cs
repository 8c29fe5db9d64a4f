/*
 * Wraps the native unlha32 library to unpack or pack LHA archives, and turns each failed
 * precondition into a UNLhaException with its own negative code. Both operations follow the same
 * order: prepare or check the files on disk, call UnlhaGetVersion, refuse to run while
 * UnlhaGetRunning reports true, then build a command string and pass it to Unlha. Unlha's return
 * value is passed back unchanged, so a nonzero result from the library becomes the exit code.
 */
using System;
using System.Runtime.InteropServices;

namespace SELROTEC.ACSystem.ACCommon.QUANEZA
{
    /// <summary>
    /// Lha例外クラス
    /// </summary>
    internal class UNLhaException : ApplicationException
    {
        /// <summary>
        /// Main returns this value as the process exit code.
        /// </summary>
        public int ErrorCode;

        public UNLhaException(string message, int errorCode, Exception innerException)
            : base(message, innerException)
        {
            this.ErrorCode = errorCode;
        }
    }

    /// <summary>
    /// UNLHA32.DLLのインポートクラス
    /// （解凍・圧縮を行う）
    /// </summary>
    internal class UNLHA32
    {
        [DllImport("unlha32")]
        private static extern ushort UnlhaGetVersion();

        [DllImport("unlha32")]
        private static extern bool UnlhaGetRunning();

        [DllImport("unlha32")]
        private static extern bool UnlhaCheckArchive(string szFileName, int iMode);

        [DllImport("unlha32")]
        private static extern int Unlha(int hwnd, string szCmdLine, string szOutput, int dwSize);

        /// <summary>
        /// LHA書庫を解凍する
        /// </summary>
        /// <param name="archiveFile">書庫ファイル</param>
        /// <param name="extractDir">解凍先</param>
        /// <param name="isBackgroundMode">バックグラウンド処理を行うか</param>
        /// <returns>正常終了：0、異常終了：0以外</returns>
        public static int LhaExtractArchive(string archiveFile, string extractDir, bool isBackgroundMode)
        {
            // LHAファイルのチェック
            try
            {
                // Code -10 means the archive does not exist; any other exception raised during
                // this check becomes -11.
                if (!System.IO.File.Exists(archiveFile))
                {
                    // 書庫ファイルがないとき
                    throw new UNLhaException("書庫ファイルが見つかりません", (-10), null);
                }
            }
            catch (UNLhaException)
            {
                // Rethrown as is, so that the -10 code is not rewrapped as -11 by the next
                // handler.
                throw;
            }
            catch (Exception ex)
            {
                // その他のエラー
                throw new UNLhaException(ex.Message, (-11), ex);
            }

            // 解凍処理開始
            try
            {
                // The version number is ignored; the call only shows that the library can be
                // called, and any exception from it, for example when the DLL cannot be loaded,
                // becomes -20.
                UnlhaGetVersion();
            }
            catch (Exception ex)
            {
                throw new UNLhaException(ex.Message, (-20), ex);
            }

            // Unlha32.dllの実行中チェック
            if (UnlhaGetRunning())
            {
                // Refuses to start while the library reports that it is busy, with code -21.
                throw new UNLhaException("Unlha32.dllが動作中です", (-21), null);
            }

            // 指定されたファイルがLZHファイルかどうかチェックする
            if (!UnlhaCheckArchive(archiveFile, 0))
            {
                // Files that the library does not accept as an archive are rejected with code -22.
                throw new UNLhaException("対応書庫ではありません", (-22), null);
            }

            // ファイル名にスペースが入っているかもしれないので ダブルクォーテーションで囲んでおく
            if (archiveFile.IndexOf(' ') > 0)
            {
                // Paths that contain a space are wrapped in double quotes so that the command
                // string treats each one as a single argument.
                archiveFile = "\"" + archiveFile + "\"";
            }

            // The trailing backslash is added before quoting, so that it ends up inside the
            // quotes.
            if (!extractDir.EndsWith(@"\"))
            {
                extractDir += @"\";
            }

            if (extractDir.IndexOf(' ') > 0)
            {
                extractDir = "\"" + extractDir + "\"";
            }

            // When background mode is off, " -jsb" fills the {0} slot and gives "-n -jsb"; when it
            // is on, the slot is empty and the text is "-n". No output buffer is passed (null,
            // size 0).
            return (Unlha(0, string.Format
                ("e -x1m1 -y -n{0} -c1 -ga1 -gm1 -jf0 -+ {1} {2}"
                , (isBackgroundMode ? string.Empty : " -jsb"), archiveFile, extractDir), null, 0));
        }

        /// <summary>
        /// LHA書庫を圧縮する
        /// </summary>
        /// <param name="archiveFile">書庫ファイル</param>
        /// <param name="compressFile">圧縮元ファイル</param>
        /// <param name="isBackgroundMode">バックグラウンド処理を行うか</param>
        /// <returns>正常終了：0、異常終了：0以外</returns>
        public static int LhaCompressArchive(string archiveFile, string compressFile, bool isBackgroundMode)
        {
            // Any existing archive with the same name is deleted before packing, and a failure to
            // delete it becomes code -11.
            try
            {
                // 同名ファイルを削除
                if (System.IO.File.Exists(archiveFile))
                {
                    System.IO.File.Delete(archiveFile);
                }
            }
            catch (Exception ex)
            {
                // その他のエラー
                throw new UNLhaException(ex.Message, (-11), ex);
            }

            try
            {
                UnlhaGetVersion();
            }
            catch (Exception ex)
            {
                throw new UNLhaException(ex.Message, (-20), ex);
            }

            // Unlha32.dllの実行中チェック
            if (UnlhaGetRunning())
            {
                throw new UNLhaException("Unlha32.dllが動作中です", (-21), null);
            }

            // 圧縮処理開始

            string currentDir = System.IO.Path.GetDirectoryName(compressFile) + @"\";
            // The input is split into the folder to pack from and the item to pack; for a folder
            // path that ends in a backslash, GetFileName returns an empty string.
            string compressTarget = System.IO.Path.GetFileName(compressFile);
            if (compressTarget == string.Empty)
            {
                // An empty name means a folder was given, so all of the folder's contents are
                // packed.
                compressTarget = "*.*";
            }

            // ファイル名にスペースが入っているかもしれないので ダブルクォーテーションで囲んでおく
            if (archiveFile.IndexOf(' ') > 0)
            {
                archiveFile = "\"" + archiveFile + "\"";
            }

            // The folder already ends in a backslash here, so the quotes enclose it.
            if (currentDir.IndexOf(' ') > 0)
            {
                currentDir = "\"" + currentDir + "\"";
            }

            if (compressTarget.IndexOf(' ') > 0)
            {
                compressTarget = "\"" + compressTarget + "\"";
            }

            // The command lists the archive, then the base folder, then the target; {0} gets "
            // -jsb" only when background mode is off.
            return (Unlha(0, string.Format
                ("a -d1 -y -n{0} -m1 -gm1 -+ {1} {2} {3}"
                , (isBackgroundMode ? string.Empty : " -jsb"), archiveFile, currentDir, compressTarget), null, 0));
        }
    }
}

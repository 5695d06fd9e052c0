/*
 * Finds, installs and activates a Windows product key through WMI. KeyFormat pulls a 25-character
 * key out of pasted text, normalizes and groups it, and reports characters outside the product-key
 * alphabet. Licensing queries SoftwareLicensingProduct and SoftwareLicensingService to install a
 * key, activate it, and read back the OS caption and license status. An exception from those calls
 * can be reduced to an HRESULT by GetHResult. Explain then turns that HRESULT into a LicenseError,
 * choosing its category from fixed code lists and filling SystemText through FormatMessage. App
 * either hands two-argument "--preview" input to Preview.Render and exits, or opens MainWindow
 * with the command-line text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace WindowsKeyInstall
{
    public class App : Application
    {
        [STAThread]
        public static void Main() { new App().Run(); }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Setting Handled keeps the application running after the message box instead of
            // letting the exception end the process.
            DispatcherUnhandledException += (_, a) =>
            {
                MessageBox.Show("發生未預期的錯誤，請拍照傳給蝦皮聊聊客服：\n\n"
                    + a.Exception.Message, "Windows 產品金鑰安裝工具", MessageBoxButton.OK, MessageBoxImage.Hand);
                a.Handled = true;
            };
            // Preview mode needs exactly two arguments. Shutdown plus return ensures no main
            // window is created.
            if (e.Args.Length == 2 && e.Args[0] == "--preview")
            {
                Preview.Render(e.Args[1]);
                Shutdown();
                return;
            }
            // Arguments are joined with spaces, so a key passed as five separate arguments arrives
            // as one space-separated string that Extract's Spaced pattern can still match.
            MainWindow = new MainWindow(string.Join(" ", e.Args), false);
            MainWindow.Show();
        }
    }

    static class KeyFormat
    {
        /// <summary>
        /// Only these 25 symbols are accepted. The letters A, E, I, L, O, S, U, Z and the digits 0,
        /// 1, 5 are absent, and BadChars reports any of them.
        /// </summary>
        public const string ValidChars = "BCDFGHJKMNPQRTVWXY2346789";
        static readonly Regex Separators = new Regex(@"[\s-]");

        // 各種破折號與連字號統一成 -
        public static string Normalize(string text)
        {
            // FormKC folds full-width letters and digits, such as "Ａ" to "A", before uppercasing,
            // so text typed with an East Asian input method still matches the ASCII patterns.
            text = text.Normalize(NormalizationForm.FormKC).ToUpperInvariant();
            return Regex.Replace(text, @"[‐-―−ー﹣]", "-");
        }

        // 從一段文字裡找出金鑰。優先找 XXXXX-XXXXX-XXXXX-XXXXX-XXXXX。
        // 為什麼：剪貼簿裡常常不只有金鑰。客人會複製 email 或備忘錄裡「金鑰在前、別的東西在後」。
        // 如果只把去掉分隔符和空白的文字全部黏在一起，後面那段會變成多餘的字元，導致安裝失敗。
        public static string Extract(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            string norm = Normalize(text);
            Match m = Dashed.Match(norm);
            // Dashed is tried before Spaced. If neither matches, the whole normalized text is
            // used, which passes the 25-character check only when the entire input is nothing but
            // the key and its separators.
            if (!m.Success) m = Spaced.Match(norm);
            string raw = Separators.Replace(m.Success ? m.Value : norm, "");
            // This checks length and ASCII alphanumerics only, not ValidChars, so a key containing
            // an O or a 0 still returns here; BadChars is the separate alphabet check.
            if (!Regex.IsMatch(raw, @"^[A-Z0-9]{25}$")) return null;
            return Group(raw);
        }

        /// <summary>
        /// The lookarounds stop a match from being cut out of a longer alphanumeric run, so
        /// "ABCDEF-..." is rejected rather than read from "BCDEF". Spaces around each dash are
        /// allowed, as in "ABCDE - FGHIJ".
        /// </summary>
        static readonly Regex Dashed = new Regex(
            @"(?<![A-Z0-9])[A-Z0-9]{5}(?:\s*-\s*[A-Z0-9]{5}){4}(?![A-Z0-9])");
        static readonly Regex Spaced = new Regex(
            @"(?<![A-Z0-9])[A-Z0-9]{5}(?:\s+[A-Z0-9]{5}){4}(?![A-Z0-9])");

        /// <summary>
        /// Keeps the first 25 ASCII letters and digits after normalization and silently drops
        /// everything else, so it can return fewer than 25 characters and does no pattern matching.
        /// </summary>
        public static string KeyChars(string text)
        {
            StringBuilder sb = new StringBuilder();
            string norm = Normalize(text);
            for (int i = 0; i < norm.Length; i++)
            {
                char ch = norm[i];
                if ((ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')) sb.Append(ch);
                if (sb.Length == 25) break;
            }
            return sb.ToString();
        }

        public static string Group(string raw)
        {
            List<string> parts = new List<string>();
            // The last group can be shorter: 12 characters give "XXXXX-XXXXX-XX".
            for (int i = 0; i < raw.Length; i += 5) parts.Add(raw.Substring(i, Math.Min(5, raw.Length - i)));
            return string.Join("-", parts);
        }

        public static List<string> BadChars(string key)
        {
            List<string> bad = new List<string>();
            // Group numbers come from splitting on '-', so the key must already be in grouped form
            // for the reported positions to be meaningful.
            string[] parts = key.Split('-');
            for (int g = 0; g < parts.Length; g++)
                for (int k = 0; k < parts[g].Length; k++)
                {
                    char ch = parts[g][k];
                    if (ValidChars.IndexOf(ch) < 0)
                        bad.Add(string.Format("第 {0} 組的{1}「{2}」",
                            g + 1, char.IsDigit(ch) ? "數字" : "英文字母", ch));
                }
            return bad;
        }
    }

    sealed class LicenseInfo
    {
        public string Caption;
        public string Version;
        public string PartialKey;
        public string Description;
        /// <summary>
        /// -1 means no Windows product with a key was found. StatusShort maps it to its default
        /// label, and StatusLong shows it as a raw code.
        /// </summary>
        public int Status = -1;
        public bool HasKey => PartialKey != null;
    }

    sealed class ActivationOutcome
    {
        public bool NotWindowsKey;
        public string OtherProductName;
        public bool KmsKey;
        public Exception Error;
        public LicenseInfo After;
    }

    sealed class LicenseError
    {
        public int HResult;
        public ErrorKind Kind;
        /// <summary>
        /// X8 prints the two's-complement value, so a negative HRESULT becomes eight uppercase hex
        /// digits such as "0xC004F050", the form every code list below is compared against.
        /// </summary>
        public string Code => "0x" + HResult.ToString("X8");
        public string Title, Body, SystemText;
    }

    static class Licensing
    {
        /// <summary>
        /// These lists are matched as strings against LicenseError.Code, so each entry must be "0x"
        /// followed by eight uppercase hex digits.
        /// </summary>
        static readonly string[] InvalidCodes = { "0xC004F050", "0xC004E016" };

        static readonly string[] EditionCodes = { "0xC004F069", "0xC004F210", "0xC004F212" };

        static readonly string[] BlockedCodes = { "0xC004C008", "0xC004C020", "0xC004C003", "0xC004C060", "0x803FA067" };

        static readonly string[] NetworkCodes = { "0x8007232B"
                                                , "0x80072EE2", "0x80072EE7", "0x80072EFD", "0x80072EFE", "0x80072F8F", "0x80072F78" };

        /// <summary>
        /// When windowsOnly is set, FindProduct keeps only products whose ApplicationID equals this
        /// value.
        /// </summary>
        const string WindowsAppId = "55c92734-d682-4d71-983e-d6ec3f16059f";

        const uint FORMAT_MESSAGE_IGNORE_INSERTS = 0x200;
        const uint FORMAT_MESSAGE_FROM_HMODULE = 0x800;
        const uint FORMAT_MESSAGE_FROM_SYSTEM = 0x1000;
        const uint LOAD_LIBRARY_AS_DATAFILE = 0x2;
        const uint LOAD_LIBRARY_AS_IMAGE_RESOURCE = 0x20;

        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryEx", CharSet = CharSet.Unicode)]
        static extern IntPtr LoadLibraryEx(string file, IntPtr reserved, uint flags);

        [DllImport("kernel32.dll", EntryPoint = "FormatMessage", CharSet = CharSet.Unicode)]
        static extern int FormatMessage(uint flags, IntPtr source, int id, uint lang, StringBuilder buffer, int size, IntPtr args);

        [DllImport("kernel32.dll", EntryPoint = "FreeLibrary")]
        static extern bool FreeLibrary(IntPtr module);

        /// <summary>
        /// If the partial key is not found among Windows products, a second search over all
        /// products returns that product's Name so the caller can say which product owns the key.
        /// An Activate failure is stored in Error rather than thrown, so After is always re-read
        /// after a refresh.
        /// </summary>
        public static ActivationOutcome ActivateInstalledKey(string partialKey)
        {
            ActivationOutcome result = new ActivationOutcome();

            ManagementObject product = FindProduct(partialKey, windowsOnly: true);
            if (product == null)
            {
                result.NotWindowsKey = true;
                result.OtherProductName = FindProduct(partialKey, windowsOnly: false)?["Name"] as string;
                return result;
            }
            // KmsKey is true when the product description contains "KMSCLIENT" in any letter case.
            // Explain uses this flag to reinterpret one shared error code.
            result.KmsKey = (product["Description"] as string ?? "").IndexOf("KMSCLIENT",
                StringComparison.OrdinalIgnoreCase) >= 0;

            try { product.InvokeMethod("Activate", null); }
            catch (Exception ex) { result.Error = ex; }

            Refresh();
            result.After = Query();
            return result;
        }

        public static LicenseInfo Query()
        {
            LicenseInfo info = new LicenseInfo();
            using (ManagementObjectSearcher os = new ManagementObjectSearcher(
                "SELECT Caption, Version FROM Win32_OperatingSystem"))
                foreach (ManagementObject o in os.Get())
                {
                    // If several rows are returned, the values from the last row are kept.
                    info.Caption = (o["Caption"] as string)?.Trim();
                    info.Version = o["Version"] as string;
                }

            // The status comes from the first Windows product that has a partial key installed.
            ManagementObject product = FindProduct(null, windowsOnly: true);
            if (product != null)
            {
                info.PartialKey = product["PartialProductKey"] as string;
                info.Description = product["Description"] as string;
                info.Status = Convert.ToInt32(product["LicenseStatus"]);
            }
            return info;
        }

        static string EscapeWql(string value)
        {
            // Backslashes are doubled first; otherwise the backslash added before each quote would
            // itself be doubled.
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        static ManagementObject FindProduct(string partialKey, bool windowsOnly)
        {
            // A null partialKey matches any product that has a key installed.
            string where = partialKey == null ? "PartialProductKey IS NOT NULL"
                : "PartialProductKey='" + EscapeWql(partialKey) + "'";
            if (windowsOnly) where = "ApplicationID='" + WindowsAppId + "' AND " + where;
            using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                "SELECT * FROM SoftwareLicensingProduct WHERE " + where))
                return s.Get().Cast<ManagementObject>().FirstOrDefault();
        }

        static ManagementObject Service()
        {
            using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                "SELECT * FROM SoftwareLicensingService"))
                return s.Get().Cast<ManagementObject>().First();
        }

        static void Refresh()
        {
            // Failures are ignored so that a failed refresh never hides the outcome of Activate or
            // InstallProductKey.
            try { Service().InvokeMethod("RefreshLicenseStatus", null); }
            catch { }
        }

        public static void InstallKey(string key)
        {
            // Exceptions from the install propagate, and Refresh runs only after a successful
            // install.
            Service().InvokeMethod("InstallProductKey", new object[] { key });
            Refresh();
        }

        public static string StatusShort(int status)
        {
            // Values 2, 3, 5, 6 and unknown values all fall to the default label, unlike
            // StatusLong.
            switch (status)
            {
                case 1: return "已啟用";
                case 4: return "非正版";
                case 0: return "未授權";
                default: return "尚未啟用";
            }
        }

        public static string StatusLong(int status)
        {
            switch (status)
            {
                case 0: return "未授權";
                case 1: return "已啟用";
                case 2: return "尚未啟用(初始寬限期)";
                case 3: return "尚未啟用(硬體變更寬限期)";
                case 4: return "非正版寬限期";
                case 5: return "尚未啟用(通知模式)";
                case 6: return "延長寬限期";
                default: return "狀態碼 " + status;
            }
        }

        public static int GetHResult(Exception ex)
        {
            // Walks the inner-exception chain, and the first COMException or ManagementException
            // found supplies the code. If neither appears, the outer exception's HResult is used.
            for (Exception cur = ex; cur != null; cur = cur.InnerException)
            {
                COMException com = cur as COMException;
                if (com != null) return com.ErrorCode;
                ManagementException mgmt = cur as ManagementException;
                if (mgmt != null) return (int)mgmt.ErrorCode;
            }
            return ex.HResult;
        }

        public static LicenseError Explain(int hr, bool keyInstalled, bool kmsKey)
        {
            LicenseError err = new LicenseError { HResult = hr, SystemText = ErrorText(hr) };
            string code = err.Code;
            if (InvalidCodes.Contains(code))
            {
                err.Kind = ErrorKind.Invalid;
                err.Title = "金鑰無效";
                err.Body = "可能有字打錯，或這把金鑰不是給這台電腦的 Windows 用的。請對照原始金鑰，重新輸入一次。";
            }
            else if (EditionCodes.Contains(code))
            {
                err.Kind = ErrorKind.Edition;
                err.Title = "金鑰版本跟 Windows 版本不同";
                err.Body = "例如專業版金鑰裝在家用版。如果這台是家用版、金鑰是專業版，請按「打開啟用設定」→「變更產品金鑰」貼上同一把金鑰，Windows 會直接升級成專業版。";
            }
            else if (BlockedCodes.Contains(code))
            {
                err.Kind = ErrorKind.Blocked;
                err.Title = "這把金鑰無法線上啟用";
                err.Body = "微軟回覆這把金鑰的啟用次數已滿，或已被停用。請按「複製錯誤資訊」貼給蝦皮聊聊客服，我們協助處理（例如改用電話啟用）。";
            }
            else if (code == "0xC004F074" || (kmsKey && code == "0x8007232B"))
            {
                err.Kind = ErrorKind.Kms;
                err.Title = "這是企業大量授權（KMS）金鑰";
                err.Body = "一般電腦沒辦法用這種金鑰線上啟用。請按「複製錯誤資訊」貼給蝦皮聊聊客服，確認拿到的金鑰是否正確。";
            }
            else if (NetworkCodes.Contains(code))
            {
                err.Kind = ErrorKind.Network;
                err.Title = "連不上微軟的啟用伺服器";
                err.Body = "請確認：1. 電腦已經連上網路\u30002. 右下角的日期、時間是正確的。確認後按「再試一次」。";
            }
            else
            {
                err.Kind = ErrorKind.Other;
                err.Title = "處理失敗";
                err.Body = "請按「複製錯誤資訊」貼給蝦皮聊聊客服，我們協助處理。";
            }
            // The note is appended to whichever body was chosen, including the fallback.
            if (keyInstalled) err.Body += "\n（金鑰已經裝進系統了，只差啟用。）";
            return err;
        }

        static string Message(string module, int code)
        {
            uint flags = FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_IGNORE_INSERTS;
            IntPtr handle = IntPtr.Zero;
            if (module != null)
            {
                // Loading as a data file and image resource lets the module's message table be
                // read without running its code. If loading fails, only the system table is
                // searched.
                handle = LoadLibraryEx(module, IntPtr.Zero, LOAD_LIBRARY_AS_DATAFILE | LOAD_LIBRARY_AS_IMAGE_RESOURCE);
                if (handle != IntPtr.Zero) flags |= FORMAT_MESSAGE_FROM_HMODULE;
            }
            StringBuilder sb = new StringBuilder(2048);
            // Language 0 lets FormatMessage pick the language. A return of 0 means no message was
            // found, which becomes null.
            int length = FormatMessage(flags, handle, code, 0, sb, sb.Capacity, IntPtr.Zero);
            // The module is only needed for the lookup, so it is released before either return.
            if (handle != IntPtr.Zero) FreeLibrary(handle);
            if (length <= 0) return null;
            return sb.ToString().Trim();
        }

        static string ErrorText(int hr)
        {
            try
            {
                string text = Message("slc.dll", hr);
                // For codes whose upper 16 bits are 0x8007, the low 16 bits are a Win32 code. For
                // example, 0x80072EE2 gives 12002, which is looked up in winhttp.dll, while
                // 0x8007232B gives 9003, which goes straight to the system table.
                int low = hr & 0xFFFF;
                // The long mask works because a negative hr sign-extends: 0x8007xxxx masked with
                // 0xFFFF0000L yields exactly 0x80070000.
                if (text == null && (hr & 0xFFFF0000L) == 0x80070000L)
                {
                    if (low >= 12000 && low < 12200) text = Message("winhttp.dll", low);
                    if (text == null) text = Message(null, low);
                }
                return text;
            }
            catch { return null; }
        }
    }
}

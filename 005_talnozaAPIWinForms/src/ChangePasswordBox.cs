/*
 * Opens a modal password-change dialog (formPwdChg), configured either with a named strength level
 * or with explicit length and character rules and optionally seeded with the current password, and
 * returns its CurrentPassword when the user confirms with OK. Every Show overload builds a fresh
 * dialog, sets its properties before calling ShowDialog, and returns an empty string for any other
 * result, so a caller cannot tell a cancelled dialog from an empty password. MD5 is a separate
 * helper that turns text into a lowercase hex hash string.
 */
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text;


namespace talnoza.API.WinForms
{     
    public class ChangePasswordBox
    {      
        /// <summary>
        /// Encodes the text as ASCII, so any character outside that range becomes '?' before
        /// hashing. Each of the 16 hash bytes becomes two lowercase hex digits through {0:x2}, for
        /// 32 characters in all; for example, byte 10 becomes "0a".
        /// </summary>
        public static string MD5(string data)
        {
            System.Security.Cryptography.MD5 MD5 = System.Security.Cryptography.MD5.Create();
            ASCIIEncoding encoder = new ASCIIEncoding();
            byte[] data1 = null;
            StringBuilder builder = new StringBuilder();


            data1 = MD5.ComputeHash(encoder.GetBytes(data));

            for (int i = 0; i < data1.Length; i++)
            {
                builder.AppendFormat("{0:x2}", data1[i]);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Uses the Strong level and an empty current password.
        /// </summary>
        public static string Show()
        {
            return Show(PasswordStrengthEnum.Strong);
        }
        public static string Show(string currentPassword, bool currentPwdIsMd5)
        {
            return Show(currentPassword,currentPwdIsMd5,PasswordStrengthEnum.Strong);
        }
        public static string Show(PasswordStrengthEnum strength)
        {
            formPwdChg box = new formPwdChg();
            box.CurrentPassword = "";
            box.Strength = strength;
            
            
            if (box.ShowDialog() == DialogResult.OK)
                return box.CurrentPassword;
            else
                return string.Empty;
        }
        public static string Show(string currentPwd, bool currentPwdIsMd5, PasswordStrengthEnum strength)
        {
            formPwdChg box = new formPwdChg();
            box.CurrentPassword = currentPwd;
            box.Strength = strength;
            box.AsMD5 = currentPwdIsMd5;
            

            if (box.ShowDialog() == DialogResult.OK)
                return box.CurrentPassword;
            else
                return string.Empty;
        }


        public static string Show(int min, int max, bool reqCases, bool reqNums, string reqChars)
        {
            formPwdChg box = new formPwdChg();
            box.CurrentPassword = "";
            // Explicit limits are paired with the Simple strength level, and min, max and reqChars
            // go to the dialog exactly as given, with no checks here.
            box.Strength = PasswordStrengthEnum.Simple;
            box.Min = min;
            box.Max = max;
            box.RequireNumber = reqNums;
            box.ULCases = reqCases;
            box.SpecialChars = reqChars;
           


            if (box.ShowDialog() == DialogResult.OK)
                return box.CurrentPassword;
            else
                return string.Empty;
        }
        /// <summary>
        /// Combines the current-password seeding of the (string, bool, strength) overload with the
        /// explicit rules of the (int, int, ...) overload, again under the Simple level.
        /// </summary>
        public static string Show(string currentPwd, bool currentPwdIsMd5, int min, int max, bool reqCases, bool reqNums, string reqChars)
        {
            formPwdChg box = new formPwdChg();
            box.CurrentPassword = currentPwd;
            box.Strength = PasswordStrengthEnum.Simple;
            box.AsMD5 = currentPwdIsMd5;
            box.Min = min;
            box.Max = max;
            box.RequireNumber = reqNums;
            box.ULCases = reqCases;
            box.SpecialChars = reqChars;

            if (box.ShowDialog() == DialogResult.OK)
                return box.CurrentPassword;
            else
                return string.Empty;
        }


    }
}

/*
 * Validates nicknames and passwords by length and allowed characters, returning a Korean error
 * message or null when valid, and picks server or local save by comparing tick counts.
 */
using System.Text.RegularExpressions;

namespace Landavel.Core
{
    /// <summary>
    /// 계정·세이브 규칙.
    /// </summary>
    public static class Account
    {
        public const int NickMin = 2;
        public const int NickMax = 12;
        public const int PasswordMin = 6;
        public const int PasswordMax = 64;

        /// <summary>
        /// \z anchors the true end, so a trailing newline fails; 가-힣 matches precomposed Hangul
        /// syllables only, not lone jamo.
        /// </summary>
        private static readonly Regex NickPattern = new Regex("^[가-힣a-zA-Z0-9]+\\z");
        /// <summary>
        /// Accepts only printable ASCII 0x21–0x7E, so spaces and non-ASCII characters fail.
        /// </summary>
        private static readonly Regex PasswordPattern = new Regex("^[\\x21-\\x7e]+\\z");

        public static string CheckNick(string nick)
        {
            if (string.IsNullOrEmpty(nick)) return "닉네임을 입력해 주세요.";
            // Length counts UTF-16 code units; each Hangul syllable is one, so "가나" passes at 2.
            if (nick.Length < NickMin || nick.Length > NickMax)
                return string.Format("닉네임은 {0}~{1}자로 입력해 주세요.", NickMin, NickMax);
            if (!NickPattern.IsMatch(nick)) return "닉네임은 한글, 영문, 숫자만 쓸 수 있어요.";
            return null;
        }

        public static string CheckPassword(string password)
        {
            if (string.IsNullOrEmpty(password)) return "비밀번호를 입력해 주세요.";
            if (password.Length < PasswordMin || password.Length > PasswordMax)
                return string.Format("비밀번호는 {0}~{1}자로 입력해 주세요.", PasswordMin, PasswordMax);
            if (!PasswordPattern.IsMatch(password)) return "비밀번호는 영문, 숫자, 기호만 쓸 수 있어요.";
            return null;
        }

        /// <summary>
        /// 접속 때 서버 save와 로컬 캐시 중 무엇을 쓸지.
        /// </summary>
        public static bool UseServerSave(long localTicks, long serverTicks)
        {
            // Ties go to the server: equal ticks return true.
            return serverTicks >= localTicks;
        }
    }
}

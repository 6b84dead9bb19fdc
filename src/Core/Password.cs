/*
 * Derives and checks password hashes with PBKDF2 through Rfc2898DeriveBytes, and rates password
 * strength. Create makes a random 16-byte salt and a 32-byte key and returns both base64-encoded
 * with the iteration count in a Material; Verify decodes stored values, derives again with the
 * same salt and count, and compares in fixed time. ScoreStrength and DescribeStrength do not touch
 * hashing: they turn a password into a 0 to 5 score and a score into a label.
 */
using System;
using System.Security.Cryptography;

namespace KidsPCGuard.Core
{
    internal static class Password
    {
        /// <summary>
        /// Used whenever a caller passes zero or a negative count, by both Create and Verify, so
        /// the two agree for such input.
        /// </summary>
        public const int DefaultIterations = 120000;
        private const int SaltBytes = 16;
        private const int HashBytes = 32;

        public static Material Create(string password, int iterations)
        {
            if (iterations <= 0)
            {
                iterations = DefaultIterations;
            }
            // Filled from the cryptographic RNG, so two calls with the same password produce
            // different salts and hashes.
            byte[] salt = new byte[SaltBytes];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(salt);
            }
            byte[] hash = Derive(password, salt, iterations);
            return new Material
            {
                Salt = Convert.ToBase64String(salt),
                Hash = Convert.ToBase64String(hash),
                Iterations = iterations
            };
        }

        /// <summary>
        /// Returns false, never throws, for empty stored values, malformed base64 or a derivation
        /// failure. The iteration count must be the one used at creation; any other count yields a
        /// different key and a false result.
        /// </summary>
        public static bool Verify(string password, string hashB64, string saltB64, int iterations)
        {
            if (string.IsNullOrEmpty(hashB64) || string.IsNullOrEmpty(saltB64))
            {
                return false;
            }
            if (iterations <= 0)
            {
                iterations = DefaultIterations;
            }
            try
            {
                byte[] salt = Convert.FromBase64String(saltB64);
                byte[] expected = Convert.FromBase64String(hashB64);
                byte[] actual = Derive(password, salt, iterations);
                return FixedTimeEquals(expected, actual);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A null password hashes the same as an empty one. SHA-256 is asked for first; if the
        /// runtime rejects that, the fallback constructor uses its default SHA-1, which gives a
        /// different key for the same input.
        /// </summary>
        private static byte[] Derive(string password, byte[] salt, int iterations)
        {
            if (password == null)
            {
                password = string.Empty;
            }
            try
            {
                using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256))
                {
                    return kdf.GetBytes(HashBytes);
                }
            }
            catch (CryptographicException)
            {
                using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(password, salt, iterations))
                {
                    return kdf.GetBytes(HashBytes);
                }
            }
            catch (PlatformNotSupportedException)
            {
                using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(password, salt, iterations))
                {
                    return kdf.GetBytes(HashBytes);
                }
            }
        }

        /// <summary>
        /// Time depends only on length: every byte pair is XORed and the differences ORed together,
        /// with no early exit at the first mismatch. Unequal lengths return false at once.
        /// </summary>
        private static bool FixedTimeEquals(byte[] a, byte[] b)
        {
            if (a == null || b == null)
            {
                return false;
            }
            if (a.Length != b.Length)
            {
                return false;
            }
            int diff = 0;
            for (int i = 0; i < a.Length; i++)
            {
                diff |= a[i] ^ b[i];
            }
            return diff == 0;
        }

        /// <summary>
        /// One point each for length at least 4, length at least 8, a digit, an ASCII letter and
        /// any other character, so the score runs 0 to 5: "abc12345" scores 4 (both lengths, digit,
        /// letter) and "ab!" scores 2 (letter, other). Non-ASCII letters count as other.
        /// </summary>
        public static int ScoreStrength(string pwd)
        {
            if (string.IsNullOrEmpty(pwd))
            {
                return 0;
            }
            int s = 0;
            if (pwd.Length >= 4)
            {
                s++;
            }
            if (pwd.Length >= 8)
            {
                s++;
            }
            bool hasDigit = false;
            bool hasAlpha = false;
            bool hasOther = false;
            for (int i = 0; i < pwd.Length; i++)
            {
                char c = pwd[i];
                if (c >= '0' && c <= '9')
                {
                    hasDigit = true;
                }
                else if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
                {
                    hasAlpha = true;
                }
                else
                {
                    hasOther = true;
                }
            }
            if (hasDigit)
            {
                s++;
            }
            if (hasAlpha)
            {
                s++;
            }
            if (hasOther)
            {
                s++;
            }
            return s;
        }

        /// <summary>
        /// Scores 0 and 1 share the first label; 5 and any value not listed fall to the default
        /// label.
        /// </summary>
        public static string DescribeStrength(int score)
        {
            switch (score)
            {
                case 0:
                case 1:
                    return "太弱";
                case 2:
                    return "偏弱";
                case 3:
                    return "一般";
                case 4:
                    return "较强";
                default:
                    return "很强";
            }
        }

        /// <summary>
        /// Fields match AppConfig's PasswordHash, PasswordSalt and PasswordIterations: base64
        /// strings and the count Verify needs.
        /// </summary>
        public sealed class Material
        {
            public string Hash;
            public string Salt;
            public int Iterations;
        }
    }
}

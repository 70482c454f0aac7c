/*
 * Scores and builds passwords without keeping any state between calls. GetStrength sums a
 * password's character classes from GetCharClass into one base value, scales it by the password's
 * length and adds a bonus for an iteration count. GetRating then maps that score to one of four
 * ratings. Generate draws 4 fresh bytes from CryRandom for every character. It picks from a preset
 * set returned by GetCharset or, in Text mode, follows the vowel and consonant pattern of
 * GenerateText.
 */
using System;
using System.Text;
using Galvira.Crypto;

namespace Galvira.Util
{
    public static class PasswordGenerator
    {
        const string DIGITS  = "0123456789";
        const string LOWER   = "abcdefghijklmnopqrstuvwxyz";
        const string UPPER   = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        /// <summary>
        /// SPECIAL holds 28 punctuation characters; the escapes put a double quote and a backslash
        /// into the set.
        /// </summary>
        const string SPECIAL = "!\"#$%&()*+,-./:;<=>?@[\\]_{|}";

        /// <summary>
        /// GetRating uses this as the lower bound of Medium, so any strength below it rates Weak.
        /// </summary>
        public const int MINSTRENGTH = 56;

        /// <summary>
        /// Determines the character class (overlapping classes, no power-of-two values !) of <i>ch</i>.
        /// </summary>
        public static PasswordCharClasses GetCharClass(char ch)
        {
            // The tests run in this order, so each character gets exactly one class. Anything
            // below code 127 that is not a digit or an ASCII letter (punctuation, space, control
            // characters) falls to Ascii, and every code from 127 up falls to Latin.
            if (ch >= '0' && ch <= '9')     return PasswordCharClasses.Digits;
            if (ch >= 'a' && ch <= 'z')     return PasswordCharClasses.Lower;
            if (ch >= 'A' && ch <= 'Z')     return PasswordCharClasses.Upper;
            if (ch < 127)                   return PasswordCharClasses.Ascii;
            return PasswordCharClasses.Latin;
        }

        /// <summary>
        /// Determines the combined classes of a given password.
        /// </summary>
        public static PasswordCharClasses GetCharClasses(string sPassword)
        {
            // An empty password leaves None, which gives GetStrength a base value of 0 and a
            // strength of 0.
            PasswordCharClasses eClasses = PasswordCharClasses.None;

            for (int nChar = 0; nChar < sPassword.Length; nChar++)
                eClasses |= GetCharClass(sPassword[nChar]);

            return eClasses;
        }

        /// <summary>
        /// Determines the cryptographic strength of the given password. Counterpart function to <i>Generate</i> (at the bottom).
        /// </summary>
        public static int GetStrength(string sPassword, int nIterations = 0)
        {
            PasswordCharClasses eClasses = GetCharClasses(sPassword);

            int nBaseValue = 0;

            // Only the first test that matches, in this order, sets the base value, so the widest
            // class present decides it. If none of the five matches, the base stays 0.
            if ((eClasses & PasswordCharClasses.Latin) != 0)        nBaseValue = 497088;
            else if ((eClasses & PasswordCharClasses.Ascii) != 0)   nBaseValue = 430562;
            else if ((eClasses & PasswordCharClasses.Upper) != 0)   nBaseValue = 390214;
            else if ((eClasses & PasswordCharClasses.Lower) != 0)   nBaseValue = 338816;
            else if ((eClasses & PasswordCharClasses.Digits) != 0)  nBaseValue = 217705;

            // Multiplies the base by the length, then divides by 65536, and the added 32768 rounds
            // to the nearest whole number. Example: "abc12" has Lower and Digits, and Lower is
            // tested first, so the base is 338816 and the strength is (338816 × 5 + 32768) >> 16 =
            // 1726848 >> 16 = 26.
            int nStrength = (nBaseValue * sPassword.Length + 32768) >> 16;

            if (nIterations > 0)
            {
                // The bonus grows by one for each doubling, from +1 at 2 iterations up to +10 at
                // 1024 or more; a count of 1 adds nothing. Example: 300 iterations falls in the
                // 256 band and adds 8.
                if (nIterations >= 1024)    nStrength += 10;
                else if (nIterations >= 512)   nStrength += 9;
                else if (nIterations >= 256)   nStrength += 8;
                else if (nIterations >= 128)   nStrength += 7;
                else if (nIterations >= 64)    nStrength += 6;
                else if (nIterations >= 32)    nStrength += 5;
                else if (nIterations >= 16)    nStrength += 4;
                else if (nIterations >= 8)     nStrength += 3;
                else if (nIterations >= 4)     nStrength += 2;
                else if (nIterations >= 2)     nStrength += 1;
            }

            return nStrength;
        }

        public static PasswordRating GetRating(int nStrength)
        {
            // Bands: below 56 is Weak, 56–63 Medium, 64–71 Strong, and 72 or more VeryStrong. The
            // example score of 26 rates Weak.
            if (nStrength < MINSTRENGTH)
                return PasswordRating.Weak;

            if (nStrength < 64)
                return PasswordRating.Medium;

            if (nStrength < 72)
                return PasswordRating.Strong;

            return PasswordRating.VeryStrong;
        }

        /// <summary>
        /// Generates a new crytographically strong password.
        /// </summary>
        public static string Generate(int nLength, PasswordMode nMode)
        {
            // Text mode goes to GenerateText because each of its characters depends on the ones
            // before it. Every other mode picks each character independently from the set
            // GetCharset returns.
            if (nMode == PasswordMode.Text)
                return GenerateText(nLength);

            return Generate(nLength, GetCharset(nMode));
        }

        /// <summary>
        /// Generates a text password of <i>nLength</i>.
        /// </summary>
        public static string GenerateText(int nLength)
        {
            StringBuilder aPassword = new StringBuilder(nLength);

            byte[] vRnd = new byte[4];
            for (int n = 0; n < nLength; n++)
            {
                CryRandom.FillRandomBytes(vRnd, 0, 4);
                uint ui = BitConverter.ToUInt32(vRnd, 0);

                // Position 0 matches neither branch below, so it always draws from all 26
                // lowercase letters.
                string sCharset = LOWER;

                // Position 1, and the last position when the password has at least 3 characters,
                // turn the previous letter around: a vowel is followed by a consonant and a
                // consonant by a vowel.
                if (n == 1 || (n >= 2 && n == nLength - 1))
                {
                    if ("aeiou".IndexOf(aPassword[n-1]) >= 0)
                        sCharset = "bcdfghjklmnpqrstvwxyz";
                    else
                        sCharset = "aeiou";
                }
                else if (n >= 2)
                {
                    // Middle positions look at the two previous letters. After 'v' or 'w' always
                    // comes a vowel, after two vowels a consonant, after two consonants a vowel,
                    // and after a mixed pair any lowercase letter. Example: with "ba" so far,
                    // position 2 of a longer password draws from all 26 letters.
                    bool f1isvowel = ("aeiou".IndexOf(aPassword[n-2]) >= 0);
                    bool f2isvowel = ("aeiou".IndexOf(aPassword[n-1]) >= 0);

                    if ("vw".IndexOf(aPassword[n-1]) >= 0)
                        sCharset = "aeiou";

                    else if (f1isvowel && f2isvowel)
                        sCharset = "bcdfghjklmnpqrstvwxyz";

                    else if (! f1isvowel && ! f2isvowel)
                        sCharset = "aeiou";

                    else
                        sCharset = LOWER;
                }

                uint uiLen = (uint) sCharset.Length;
                // The random uint is reduced modulo the set's length to give an index. A length of
                // 0 or less skips the loop and returns an empty string.
                aPassword.Append(sCharset[(int) (ui % uiLen)]);
            }

            return aPassword.ToString();
        }

        /// <summary>
        /// Generates a crytographically strong password of <i>nLength</i> using the given <i>sCharset</i>.
        /// </summary>
        public static string Generate(int nLength, string sCharset)
        {
            StringBuilder aPassword = new StringBuilder(nLength);

            byte[] vRnd = new byte[4];
            for (int n = 0; n < nLength; n++)
            {
                CryRandom.FillRandomBytes(vRnd, 0, 4);
                uint ui = BitConverter.ToUInt32(vRnd, 0);

                uint uiLen = (uint) sCharset.Length;
                // Characters are picked independently, so repeats are allowed. An empty charset
                // makes the modulo divide by zero.
                aPassword.Append(sCharset[(int) (ui % uiLen)]);
            }

            return aPassword.ToString();
        }

        /// <summary>
        /// Gets one of the predefined sets of password characters.
        /// </summary>
        public static string GetCharset(PasswordMode nMode)
        {
            string sCharset = null;

            // Random joins digits and both letter cases, 62 characters in all, and Crazy adds
            // SPECIAL for 90. Modes not listed here return null.
            switch (nMode)
            {
                case PasswordMode.Digits:    sCharset = DIGITS;    break;
                case PasswordMode.Text:      sCharset = LOWER;     break;
                case PasswordMode.Random:    sCharset = DIGITS + LOWER + UPPER; break;
                case PasswordMode.Crazy:     sCharset = DIGITS + LOWER + UPPER + SPECIAL; break;
            }

            return sCharset;
        }
    }
}

/*
 * Keeps a set of Markdown files under a vault folder in step with texts embedded here as
 * gzip-compressed Base64. Each embedded entry carries a version tag that is written into its file
 * as a trailing HTML comment marker, so a file whose marker is already present is left alone. When
 * an older file is replaced, its "Selbst gelernt" section is carried over into the new text, and a
 * timestamped copy of the old file is kept first. Aktualisieren drives the whole process and uses
 * Text to unpack each entry.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ZenvaTra
{
    public static partial class SpiritProduktAkten
    {
        /// <summary>
        /// Each row holds the target file name, a hex version tag that goes into the marker, and
        /// the compressed file body.
        /// </summary>
        private static readonly string[][] Akten = new string[][] {
new[] { "Akte_SpiritOS.md", "4fe9298876e3e8ab", "H4sIAKtr/WkCA6VW7W7jNhb8T6vG6MpBUnf9cGgSw3WTbnojr22k7eEaIyAkWubWpgSKlm0U+263T3EP0QdpX+J2KVKUZGcdFNegwUaiOHNmvsjp9AvIjO2Y4rsdEZ1wFACq+6RiWkO6JgJ4rOE1WyrSc8FkaxMJCk+JpEvCVDeNgk23EaoSIaRDCc5v3Zzcu1UmXlawOGDVN9ZGUv8yHo7T0yl9T6LBHOBqfncJPB78Svqruj9fvJiWtT44EO6gpr3AjSCavZCpie/Det9TQ2sSbFsGXgWHvzdadHrdBU8jeUJRPgT3pGftZIy8THZzIorWtzFCQ/G4Obv/8Yz8T8jFFG6Y1DKTOLDrPB5Pp+UTmkJ2+Tt6MXGeQprl0NyI4mX6xac0Z4iRzSOl7BuBs9BHhSPuBMmzRERIZm6j98TdD8HgK4N8F+GSNgafljA9YO2wetToXNDNevigGPRWErNtTPU5wBqtoS/JoPG7o2S3MnrSEfMVmQFylTymQpCvRoEzHvgvYwlXfqV39f6waI5/VaQgMQlKfrQonNA5oMikETgkE5N3lxQDyS3PtZ0doIyObGRes/pzqUHBXl0lKv9dk7sNEVt2hNbfIi0/HistwRuqa6C6XduIcJtqoqiK0lSzkAPEqqbX6P4j9Lqx2A6oJhUEKnImDLckquVAjTP1s9m69NLKGEUFkqNxrkLz/fW1cb5b+rNTLcgXYYCmy2OkJFGRsXM2Rxr9h8CWut6hh0/ap3QWiw4GiEq937iPitEL6duILB8PcVEJyUIc4mkeK6ceYJnQJ5SDm3SJROfFCIZaQEaE1RKk8hoU/85hIeUN52pUXBAbXm+Ch6VQmOQhXw1CvPkyJG0JPqjrgP3wTu4u0f2C/AME3N1j+wX4Ogm8+YPsF+DMIvv2D7BTgzCL77g+wU4Pwh+gYPsFOD8Ifolao+0Wq7WlO/P/m+YC0daaEG19XICB2bZYPx8J/MdHpBg4Dof9H8/UZ5a/JLP9sJ9oKeLceEDiAcKNyZQVi0GUibRFIU5RakkohIiMCM4KTkj5P2G/jIVH138AnFJX/AOLKhVETKAAA" },
new[] { "Akte_Ladenhueter.md", "d028c9789f3af535", "H4sIAKtr/WkCA1VQuw7CMAzc/RVRJOjI2h/IykZdt3AzbqLEoBTx7zyrEt1jn+9jz+5l88tmnzCQC8yaMZZchUxsP9TibyUmP330C3IVV7D/AJcslB+pOEsRDneSRt2HawJtlljz+V7ngSqNdbYfzFjLjPU31NtBQV3I1bQphUPqb7Dni0FetPCTV5cw5yvgVHoCJdOqMoAyOJCcYnABZpI9dCMIxFSPtGE9/JEu1D+NxEJxdNBKBW7ptivg2U5Upf+PWVP3i+VOMMrgIGeUzGydORfNxznJGj0dFKmHG5UNwajWgZUxSvUWjQrkX4tB6g2s0ie7ncK8KYOTdX0L6WhsQ3UHmWxqAlMZHamuIOOiRmCrpEPNFaRa5AH2FHSoNYNUi9wAnyDRiK0GqRa5QWKBSCW2GqRa5AaJCSKl2GqQapFsEBMESrHVINUi2yAGCJRiq0GqRbbBBSBUWw1SLbKNxAWhUmw1SLUI4J86cIB7by599e0TiTtwMN0HmZZ0I8Yf4HwtXO/BSfuEdy7AWZ9gx+FU+zJZZafXgoiBhEtxKCtgixnAthUNf+sx+emjT5AruAL+HzCpxcor4oGVxUbUrNi+Q2ALUMx/fupe0I7D4C5MMf+FmxOr7zYch4N8SyVVUl8ryA3BJcn7pyTvnFLcp4VkvyJkexUh26sI2VYKZQP0wIGUlAdLCKYMYXjA8AzBFBECiAh+RAQ/IoIfEcGPiOBHRPAjIvgREb5FRL5FBN8igm8RwbeI4FtE8C0i+BYRfIsIIVCKrQapFtlGzIEQKLYapFpkGxQQQqXYapBqkW1QQQiVYqtBqkW2QQUhVIqtBqkWwQCyVJt31/9TJ6cxhQ8AAA==" },
new[] { "Akte_Fernost.md", "0f28d87e252f52fd", "H4sIAKtr/WkCA5WQPU7DQBCFe59iZCRKIoWGEomzQCLkbMbOqutd6s+CqLhA7sK9iHO7kxhBw2qlt9/3ZmYJKQolGQ9tMuV2A2M1MnvuDiYMxFb2ImYLMuKFJcg7TpYkrxYKGC9hvgkyCHytl56FkGSLNTyFM0HhiIdSpAFxQ4aQHe4nt0r0lG8OxyFnkwB36M14kvVk5MAWFUZli4egiJXm2VSbLzHMVEUOwRnjO6hCsAvzxWMIm3sB6wnYCxO2XgSewAZq3Pa90mzOQzzwIl3QX7p/oyU6nQ4MmwK0ygzwOnR7X+N0BtRmoPxGFrF6XiLpEaw+EC6e+n5aKQ4B1Q57UbNl3bADbr8CmMLMVHEMNlsgIoSjfwtMAXrOCrn9T6DN/WHinE7c3DZ1zyWubhu6p3jvNnS/eo7vV9Tp/YKavF9QffcLqvV+QVfe69N2Khbmav1iVN/9YqUt+1W0Zb8KtGu/wrTrP960eX+3Ru3vtqj53Y7Uu990sOu+26Gu+x2MWu83UOr9htZuA9j6BrBVG8DwN4DgbwDe3wBFfwMgvwGUfwMY/wYQ/ha65NKvUuuLWvn/M+gDUs8hETkHAAA=" },
new[] { "Akte_Vorlage.md", "318ce69a69dd5a0d", "H4sIAHJr/WkCA41Uy27aUBDdk6+4pZRNwjMSi8quUUT3dG4uxsJUB7uya0qj5t87Yz0oqZRs7GHO3HPmzMxm07ufYQHv0GtqK9aAFtxrcwLNuDMp2If6UhVJJ4oRVCJ4aGxOA8EQwbUEHGQ/Y8w3YIWzRfDFDCbwGYUP5PJK2GxeC0Oh4FHr0r6ueFiABThQU8Kk84XcICvvR8BnhYbmjNBytW+B17T4hXxwFI5TAUrkSovDoAx5q10X80Lh+OUZg2GlIIc8q+ljgvSrQdCUlC73zgK7KAtHruSsPE6JuzpinpAwec3BV5wnSgxSwP1R5ZKkiMnANavXV4EoShYLR0giLJw2n+8pZDhIRAyDd/wq2bSHVooKkSW+is0M1g01onhtCfzrfexc5AQbCdYFLzogVwUxi/kgybZ0OGqc8INOSC4b1HCyPCQscyaKkw9hPYTuf0dXmItDaOJm+wb3T8CJfW4cNy8ELCloaWmjYcfNQB1OkP0QEMD9pslR1HQir0a4gi61cVInTnXjYqKQ2S8lT+IUrduLWA9H6kp4vIPc24maUGOPU9VFwrEL2nSye3j8ipGbNEGtW95SowCVzM2I1rvG/UjwzjXGY9LMU0IiZ9nwiKR7Jp9+hGdAnpICPdLtEx8UIhHpARgTVEqTyKhT/zmEh5A3nalR8EBteb4KHoVCY5CZfDUK8+TIkbQk+qOuA/fBO7i7R/YL8AwTc3WP7Bfg7Cb75g+wU4Mwi++4PsFODMIvvuD7BTg/CH6BQ+wU4Pwh+gUPsFOD8Ifo0KN9v+G/ymcbYtiq5xsoaZKOGiJD7PxMJ6KD7OWUzyBqfcLDVl+Njs7VUJC++WNohaI9+cTYQWI0PQG2SKglyiVVBRCREYEZwUmJG2bjN/GQqNp3eBOKSv+APQnA09goAAA=" }
        };

        /// <summary>
        /// Unpacks one body by Base64-decoding it, gunzipping the bytes and reading the result as
        /// UTF-8 text.
        /// </summary>
        private static string Text(string b64)
        {
            using (var ms = new MemoryStream(Convert.FromBase64String(b64)))
            using (var gz = new GZipStream(ms, CompressionMode.Decompress))
            using (var sr = new StreamReader(gz, Encoding.UTF8))
                return sr.ReadToEnd();
        }

        /// <summary>
        /// Returns how many files were written in this call. A file that already has the current
        /// marker is skipped and not counted.
        /// </summary>
        public static int Aktualisieren(string vault)
        {
            // Any exception anywhere in the loop ends the run early, and the count of files
            // finished before it is still returned.
            int n = 0;
            try
            {
                // Nothing is written when the fixed directory exists and the test variable is not
                // "1", or whenever the off variable is "1".
                if (Directory.Exists(@"C:\Nexus\build_v2203_grund") && Environment.GetEnvironmentVariable("SPIRIT_PRODUKTAKTEN_TEST") != "1"
                    || Environment.GetEnvironmentVariable("SPIRIT_PRODUKTAKTEN_AUS") == "1")
                    return 0;
                var ordner = Path.Combine(Path.Combine(vault, "02_Spirit_Brain_Memory"), "Spirit_Akten");
                Directory.CreateDirectory(ordner);
                foreach (var a in Akten)
                {
                    var datei = Path.Combine(ordner, a[0]);
                    // An entry whose tag is "ab12" gives the marker "<!-- produkt-akte v:ab12
                    // -->".
                    var kennung = "<!-- produkt-akte v:" + a[1] + " -->";
                    string bestehend = File.Exists(datei) ? File.ReadAllText(datei, Encoding.UTF8) : null;
                    if (bestehend != null && bestehend.IndexOf(kennung, StringComparison.Ordinal) >= 0)
                        continue;
                    // The body is trimmed at the end and then given exactly one newline, so the
                    // marker later sits on its own line.
                    var neu = Text(a[2]).TrimEnd() + "\n";
                    if (bestehend != null)
                    {
                        // The carried-over section starts at the newline before its heading and is
                        // only looked for when an old file exists.
                        int i = bestehend.IndexOf("\n## Selbst gelernt", StringComparison.Ordinal);
                        if (i >= 0)
                        {
                            // The section ends at the next top-level "# " heading, or at the end
                            // of the file if there is none. Starting the search at i + 5 keeps it
                            // from matching at the section's own start.
                            int j = bestehend.IndexOf("\n# ", i + 5, StringComparison.Ordinal);
                            // Old version markers inside the kept section are removed, so the
                            // file's only marker is the one appended after it.
                            neu += System.Text.RegularExpressions.Regex
                                .Replace(bestehend.Substring(i, (j < 0 ? bestehend.Length : j) - i),
                                    "<!-- produkt-akte v:[0-9a-f]+ -->\\s*", "").TrimEnd() + "\n";
                        }
                        // A failed backup is ignored and does not stop the file from being
                        // updated.
                        try
                        {
                            var kopie = Path.Combine(Path.Combine(vault, "99_Sicherheits_Papierkorb"), "Produkt_Akten_alt");
                            Directory.CreateDirectory(kopie);
                            // The copy's name starts with the local time as year, month, day, then
                            // hour, minute, second, and an existing copy with the same name is
                            // overwritten.
                            File.Copy(datei, Path.Combine(kopie, DateTime.Now.ToString("yyyyMMdd_HHmmss_") + a[0]), true);
                        }
                        catch { }
                    }
                    // The full text goes to a temporary file first, and the target changes only
                    // when that file is swapped in.
                    var tmp = datei + ".tmp";
                    // The marker is written last and the file is saved as UTF-8 without a byte
                    // order mark.
                    File.WriteAllText(tmp, neu + kennung + "\n", new UTF8Encoding(false));
                    // File.Replace needs an existing target file, so a first-time file is moved
                    // into place instead.
                    if (File.Exists(datei)) File.Replace(tmp, datei, null); else File.Move(tmp, datei);
                    n++;
                }
            }
            catch { }
            return n;
        }
    }
}

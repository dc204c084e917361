/*
 * Extracts plain text from a PDF by scanning its raw bytes for stream/endstream pairs, without
 * parsing the document structure. Lesen skips streams whose preceding dictionary marks images,
 * fonts or cross-reference data, and it inflates FlateDecode streams or copies unfiltered ones.
 * Inhalt then pulls text-showing and line operators out with a regex, and Literal decodes the
 * string escapes. The result is discarded when it looks like noise.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace ZenvaTra {
    public static class SpiritPdfText {
        /// <summary>
        /// A single-byte code page maps each byte to one char, so string offsets line up with byte
        /// offsets.
        /// </summary>
        static readonly Encoding Latin = Encoding.GetEncoding(1252);
        /// <summary>
        /// Matches a string followed by Tj, ' or ", an array followed by TJ, or the T*, Td, TD and
        /// ET operators that become line or word breaks.
        /// </summary>
        static readonly Regex OpRx = new Regex(@"\((?:\\.|[^\\)])*\)\s*(?:Tj|'|"")|\[(?:[^\]\\]|\\.)*\]\s*TJ|\bT\*|\bTd\b|\bTD\b|\bET\b",RegexOptions.Compiled);
        public static string Lesen(string pfad) {
            byte[] b=File.ReadAllBytes(pfad);StringBuilder roh=new StringBuilder();int i=0;long dekompBytes=0;
            // Stops after 120000 collected chars or 40 MiB of stream data in total; unfiltered
            // streams count toward that budget too.
            while(i<b.Length && roh.Length<120000 && dekompBytes<40L*1024*1024){
                int beg=Finde(b,"stream",i);if(beg<0)break;
                // Looks back at most 600 bytes and keeps text from the last "<<" onward as the
                // stream's dictionary.
                int dictAb=Math.Max(0,beg-600);string wb=Latin.GetString(b,dictAb,beg-dictAb);
                int d0=wb.LastIndexOf("<<");if(d0>=0)wb=wb.Substring(d0);
                // Skips an optional CR and LF after the keyword so the data starts at its first
                // byte.
                int s=beg+6;if(s<b.Length&&b[s]==13)s++;if(s<b.Length&&b[s]==10)s++;
                int end=Finde(b,"endstream",s);if(end<0)break;
                // Advances past the nine-byte "endstream" before any skip, so skipped streams
                // cannot be found again.
                i=end+9;
                if(wb.IndexOf("/Image",StringComparison.Ordinal)>=0||wb.IndexOf("/FontFile",StringComparison.Ordinal)>=0||wb.IndexOf("/Length1",StringComparison.Ordinal)>=0||wb.IndexOf("/XRef",StringComparison.Ordinal)>=0)continue;
                byte[] inh;
                try{
                    if(wb.IndexOf("/FlateDecode",StringComparison.Ordinal)>=0){
                        // Die 2 Bytes des Zlib-Headers ueberspringen; DeflateStream liest nur den Raw-Deflate-Teil.
                        if(end-s<3)continue;MemoryStream ms=new MemoryStream();
                        // Inflation of a single stream stops once output exceeds 8 MiB.
                        using(MemoryStream ig=new MemoryStream(b,s+2,end-s-2))using(DeflateStream df=new DeflateStream(ig,CompressionMode.Decompress)){byte[] zw=new byte[65536];int rn;while((rn=df.Read(zw,0,zw.Length))>0){ms.Write(zw,0,rn);if(ms.Length>8L*1024*1024)break;}}
                        inh=ms.ToArray();
                    }else if(wb.IndexOf("/Filter",StringComparison.Ordinal)<0){inh=new byte[end-s];Array.Copy(b,s,inh,0,inh.Length);}
                    else continue;
                }catch{continue;}
                dekompBytes+=inh.Length;
                string txt=Latin.GetString(inh);
                // Streams without Tj or TJ are skipped, but their size already counts toward the
                // limit.
                if(txt.IndexOf("Tj",StringComparison.Ordinal)<0 && txt.IndexOf("TJ",StringComparison.Ordinal)<0)continue;
                Inhalt(txt,roh);
            }
            string ergebnis=roh.ToString();int typisch=0;foreach(char c in ergebnis)if(Char.IsLetter(c)||c==' ')typisch++;
            // For example, 100 chars with only 55 letters or spaces gives 55 < 60, so an empty
            // string is returned.
            if(ergebnis.Length<30||typisch<ergebnis.Length*0.6)return"";
            return ergebnis;
        }

        static void Inhalt(string c,StringBuilder aus){
            foreach(Match op in OpRx.Matches(c)){
                string v=op.Value;
                // A break is added only when the output is non-empty and does not already end in a
                // newline; ET and T* add a newline, while Td and TD add a space.
                if(v=="ET"||v=="T*"||v.EndsWith("Td")||v.EndsWith("TD")){if(aus.Length>0&&aus[aus.Length-1]!='\n')aus.Append(v=="ET"||v=="T*"?"\n":" ");}
                else if(v.StartsWith("[")){
                    // In [(Hel)-250(lo)] TJ, -250 is below -180 and yields "Hel lo"; an offset of
                    // -50 adds nothing.
                    foreach(Match m in Regex.Matches(v,@"\((?:\\.|[^\\)])*\)|-?\d+(?:\.\d+)?")){
                        if(m.Value.StartsWith("(")){aus.Append(Literal(m.Value));}
                        else{double zahl;if(Double.TryParse(m.Value,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out zahl)&&zahl<-180)aus.Append(' ');}
                    }
                } else {int e=v.LastIndexOf(')');aus.Append(Literal(v.Substring(0,e+1)));}
            }
        }
        static string Literal(string s){
            // Drops the enclosing parentheses; \n becomes a newline, \r is dropped, \t becomes a
            // space and up to three octal digits form one byte, so \101 gives 65, which is 'A'.
            if(s.Length<2)return"";s=s.Substring(1,s.Length-2);StringBuilder o=new StringBuilder();
            for(int i=0;i<s.Length;i++){char ch=s[i];
                if(ch=='\\'&&i+1<s.Length){
                    char n=s[++i];
                    if(n=='n')o.Append('\n');else if(n=='r'){}else if(n=='t')o.Append(' ');
                    else if(n>='0'&&n<='7'){int v=0,k=i;while(k<s.Length&&k<i+3&&s[k]>='0'&&s[k]<='7'){v=v*8+(s[k]-'0');k++;}i=k-1;o.Append(Latin.GetString(new byte[]{(byte)(v&0xFF)}));}
                    else o.Append(n);
                } else o.Append(ch);
            }
            return o.ToString();
        }
        /// <summary>
        /// A "stream" match directly preceded by "end" is skipped, so the tail of "endstream" is
        /// never taken as a new stream start.
        /// </summary>
        static int Finde(byte[] b,string muster,int ab){
            byte[] m=Encoding.ASCII.GetBytes(muster);
            for(int i=ab;i<=b.Length-m.Length;i++){
                if(b[i]!=m[0])continue;int k=1;while(k<m.Length&&b[i+k]==m[k])k++;
                if(k==m.Length){if(muster=="stream"&&i>=3&&b[i-1]=='d'&&b[i-2]=='n'&&b[i-3]=='e'){continue;}return i;}
            }
            return -1;
        }
    }
}

using System.Collections.Generic;

namespace ZenvaTra
{
    // The pronunciation table that T() unpacks.
    public static partial class AusspracheTabelle
    {
        private static Dictionary<string, string[]> _t;   // built once by T()
        // Base64 of a gzip stream of UTF-8 lines "spelling<TAB>role<TAB>spoken" (gzip -9n | base64 -w0 of):
        //   account | A | äkkaunt
        //   app | A | äpp
        //   backup | A | bäckapp
        //   browser | A | brauser
        //   call | K | koll
        //   chat | A | tschätt
        //   cloud | A | klaud
        //   cool | A | kuhl
        //   deadline | A | dedlain
        //   download | A | daunloud
        //   e-mail | A | ie-meil
        //   email | A | iemeil
        //   facebook | A | fäisbuck
        //   feedback | A | fiedbeck
        //   google | A | guhgel
        //   happy | K | häppi
        //   home | K | hohm
        //   homeoffice | A | hohmoffiss
        //   laptop | A | läpptopp
        //   login | A | lockinn
        //   manager | A | männätscher
        //   meeting | A | mieting
        //   news | K | njuhs
        //   office | K | offiss
        //   offline | A | offlain
        //   okay | A | okeh
        //   online | A | onlain
        //   password | A | passwörd
        //   podcast | A | pottkahst
        //   server | K | sörver
        //   smartphone | A | smartfohn
        //   software | A | softwär
        //   sorry | A | sorri
        //   spirit | N | spirit
        //   stream | A | striem
        //   tailscale | A | teilskeil
        //   team | A | tiem
        //   update | A | apdejt
        //   upload | A | aploud
        //   website | A | webbsait
        //   weekend | A | wiekend
        //   whatsapp | A | wotsäpp
        //   youtube | A | juhtjuhb
        private const string Daten = "H4sIAAAAAAAC/z1SwbHdIAw8W72kiJz/THqQQTZ8MGJAhHn9uIY04MYi8V5y8Hh3JSGxAp3jUWT7uT13SqgQsNZFa4UdXRrG9ud2CU1pPDs1kxoOReAw5+1rS5wzuIB2lHQXnlsEXObhVUgZhwfHnI2MkMET+hwLKffkM8YCnmfJjJbvdRArBfpxYbSiqIhiBvrPFz3Q0c6cVDmeO/Z9uAQHkbfJTYwKSbWT+czW7RzhpAxBL/PSsYPdM0Lgi4xxuBbm44jO0k0x0jtkrMJmRrYahRUyn7GYwi7FUuDCgudy53ruUtQDdUI9uogkltP0uBAUml0blu8ROny6fW2fTvr7eGPIvOGEL6OJAnD5FywrVrH3yc18W/D50zxU9g67LaOySMLQBXRbv3W4r61riiLoFzapgddpixwcCnQ+ZGJbosHn1lRu7bWE1iL0GluU7df2BtClEV4WlqabAdEldX0YdoTonnqyZck7RyxjVI9iYayevkX5Z/VY1+In7T2uBEV7R20yiRIVy5lxIZj63Pr7uU6Wvp7si4eM3QrVWtFvh7+LhuJf5AIAAA==";
    }
}

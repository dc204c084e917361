using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;

namespace ZenvaTra
{
    // The phone app: the page served at "/" (directly or through the relay at /r/<id>/), its texts in
    // the request's language ({{en|de}} through Lang.T). It pairs with the one-time code (from the QR
    // link "#pair=CODE" or typed) or takes the PC window's token ("#tok=…", "&live=1" opens the live
    // conversation), then chats, talks live, shows notifications, approvals and the profile proposals.
    public static class MobileApp
    {
        // The Spirit portrait: the program's logo as PNG, or null.
        public static byte[] Face()
        {
            // Any failure while loading or encoding the logo also yields null. Callers only ever
            // get null here, never an exception.
            try
            {
                var img = Look.Logo();
                if (img == null) return null;
                // The PNG bytes are copied out of the stream before it is disposed.
                using (var ms = new MemoryStream()) { img.Save(ms, ImageFormat.Png); return ms.ToArray(); }
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds the page in the current language by replacing each "{{en|de}}" with Lang.T(en,
        /// de). For example, "{{Pair|Koppeln}}" becomes one of those two words. The English part
        /// must not contain "|", and neither part may contain "}", or the marker is not matched and
        /// stays in the page as it is.
        /// </summary>
        public static string Seite() { return Regex.Replace(Html, @"\{\{([^|}]*)\|([^}]*)\}\}", m => Lang.T(m.Groups[1].Value, m.Groups[2].Value)); }

        /// <summary>
        /// The raw template, meant to be sent only through `Seite`. It is a verbatim string, so
        /// quotes are doubled. Translations that land inside the script's single-quoted `T` texts
        /// must not contain a single quote. Every API call goes through `mitUl`, which carries the
        /// page's "ul" query value along. A 401 answer drops the stored token and returns to
        /// pairing. In live mode, every 100 ms the peak deviation of the waveform bytes from their
        /// midpoint 128 is measured, and anything above 12 counts as speech. 1200 ms of quiet after
        /// speech ends the recording. If there is no speech within 15 s, the recording is discarded
        /// and listening restarts. A failed voice request listens again after 1 s, and a failed or
        /// empty speech reply goes straight back to listening. Approvals and profile proposals
        /// reload their list after each answer.
        /// </summary>
        public const string Html = @"<!DOCTYPE html>
<html lang=""{{en|de}}""><head><meta charset=""utf-8""><meta name=""viewport"" content=""width=device-width, initial-scale=1"">
<title>Spirit</title>
<style>
body{margin:0;font-family:system-ui,sans-serif;background:#060b16;color:#e2e8f0}
header{padding:12px 16px;background:#0b1326;font-weight:bold}
nav button{background:#14203e;color:#e2e8f0;border:0;padding:10px 12px;margin:2px;border-radius:8px}
section{padding:12px 16px;display:none}section.an{display:block}
input,textarea{width:100%;box-sizing:border-box;padding:10px;border-radius:8px;border:1px solid #334155;background:#0b1326;color:#e2e8f0}
button.k{background:#0284c7;color:#fff;border:0;padding:10px 14px;border-radius:8px;margin-top:6px}
.m{padding:8px 10px;border-radius:10px;margin:6px 0;white-space:pre-wrap}.user{background:#1e3a5f}.assistant{background:#14203e}
.z{border-bottom:1px solid #1e293b;padding:8px 0}
</style></head><body>
<header>Spirit <span id=""st"" style=""font-weight:normal;color:#94a3b8""></span></header>
<section id=""koppeln""><p>{{Enter the code from the PC (it stands under the QR code):|Code vom PC eingeben (steht unter dem QR-Code):}}</p>
<input id=""code"" placeholder=""Code""><input id=""gname"" placeholder=""{{Name of this phone|Name dieses Handys}}"" style=""margin-top:6px"">
<button class=""k"" onclick=""koppeln()"">{{Pair|Koppeln}}</button><p id=""kf""></p></section>
<div id=""app"" style=""display:none"">
<nav><button onclick=""zeige('chat')"">Chat</button><button onclick=""zeige('live')"">Live</button><button onclick=""zeige('news')"">{{News|Neuigkeiten}}</button><button onclick=""zeige('frei')"">{{Approvals|Freigaben}}</button><button onclick=""zeige('smart')"">Spirit klug machen</button></nav>
<section id=""chat""><div id=""verlauf""></div><textarea id=""frage"" rows=""3"" placeholder=""{{Ask Spirit …|Frag Spirit …}}""></textarea><button class=""k"" onclick=""senden()"">{{Send|Senden}}</button></section>
<section id=""live""><h3>{{Live conversation|Live-Gespräch}}</h3><p id=""lstat""></p><button class=""k"" id=""lknopf"" onclick=""live?liveStop():liveStart()"">{{Start|Starten}}</button><div id=""lverlauf""></div></section>
<section id=""news""><div id=""liste""></div></section>
<section id=""frei""><div id=""freigaben""></div></section>
<section id=""smart""><h3>Spirit klug machen</h3><div id=""vorschlaege""></div></section>
</div>
<script>
var T={falsch:'{{Code wrong or expired|Code falsch oder abgelaufen}}',keine:'{{No open approvals.|Keine offenen Freigaben.}}',ja:'{{Yes|Ja}}',nein:'{{No|Nein}}',stimmt:'{{Correct|Stimmt}}',stimmtnicht:'{{Not correct|Stimmt nicht}}',
 hoere:'{{Listening …|Ich höre zu …}}',denke:'{{Thinking …|Ich denke nach …}}',spreche:'{{Speaking …|Ich spreche …}}',stop:'{{Stop|Stoppen}}',start:'{{Start|Starten}}',halt:'{{Stopped.|Angehalten.}}',mikro:'{{No microphone.|Kein Mikrofon.}}'};
var basis=location.pathname.replace(/[^\/]*$/,''),tok=localStorage.getItem('spirit_token')||'',chatId='',live=false,rec=null,ton=null;
var ul=(/[?&]ul=(\w+)/.exec(location.search)||[])[1]||'',liveWunsch=/live=1/.test(location.hash);
function mitUl(p){return basis+p+(ul?(p.indexOf('?')<0?'?':'&')+'ul='+ul:'');}
function api(p,o){o=o||{};o.headers=o.headers||{};if(tok)o.headers['X-Spirit-Token']=tok;if(o.body&&typeof o.body!='string'){o.body=JSON.stringify(o.body);o.headers['Content-Type']='application/json';o.method='POST';}
 return fetch(mitUl(p),o).then(function(r){if(r.status==401){tok='';localStorage.removeItem('spirit_token');start();throw new Error('401');}return r.json();});}
function el(t,c,x){var e=document.createElement(t);if(c)e.className=c;if(x!=null)e.textContent=x;return e;}
function zeige(id){['chat','live','news','frei','smart'].forEach(function(s){document.getElementById(s).className=s==id?'an':'';});
 if(id=='news')news();if(id=='frei')freigaben();if(id=='smart')drawSmart();}
function koppeln(){api('api/pair',{body:{code:document.getElementById('code').value,name:document.getElementById('gname').value||navigator.platform}})
 .then(function(r){if(r.token){tok=r.token;localStorage.setItem('spirit_token',tok);start();}else document.getElementById('kf').textContent=r.error||T.falsch;})
 .catch(function(){document.getElementById('kf').textContent=T.falsch;});}
function blase(rolle,text){var v=document.getElementById('verlauf');v.appendChild(el('div','m '+rolle,text));window.scrollTo(0,document.body.scrollHeight);}
function senden(){var f=document.getElementById('frage'),t=f.value.trim();if(!t)return;f.value='';blase('user',t);
 api('api/chat',{body:{id:chatId,text:t,mid:String(Date.now())}}).then(function(r){chatId=r.id||chatId;blase('assistant',r.answer||r.error||'');});}
function lstat(t){document.getElementById('lstat').textContent=t;}
function liveStart(){live=true;document.getElementById('lknopf').textContent=T.stop;hoeren();}
function liveStop(){live=false;document.getElementById('lknopf').textContent=T.start;if(rec&&rec.state=='recording')rec.stop();if(ton)ton.pause();lstat(T.halt);}
// Live: record until a pause after speech (at most 15 s), send it to the voice route, show and speak the answer, listen again.
function hoeren(){if(!live)return;navigator.mediaDevices.getUserMedia({audio:true}).then(function(st){
 var teile=[],ctx=new AudioContext(),an=ctx.createAnalyser(),buf=new Uint8Array(an.fftSize),laut=false,still=0,t0=Date.now();
 ctx.createMediaStreamSource(st).connect(an);rec=new MediaRecorder(st);rec.ondataavailable=function(e){teile.push(e.data);};
 rec.onstop=function(){st.getTracks().forEach(function(t){t.stop();});ctx.close();if(!live)return;if(laut)schicken(new Blob(teile,{type:rec.mimeType||'audio/webm'}));else hoeren();};
 rec.start();lstat(T.hoere);
 (function pruefe(){if(rec.state!='recording')return;an.getByteTimeDomainData(buf);var m=0;for(var i=0;i<buf.length;i++)m=Math.max(m,Math.abs(buf[i]-128));
  if(m>12){laut=true;still=Date.now();}if((laut&&Date.now()-still>1200)||Date.now()-t0>15000)rec.stop();else setTimeout(pruefe,100);})();
 }).catch(function(){lstat(T.mikro);live=false;document.getElementById('lknopf').textContent=T.start;});}
function schicken(blob){lstat(T.denke);fetch(mitUl('api/voice?id='+encodeURIComponent(chatId)),{method:'POST',headers:{'X-Spirit-Token':tok,'Content-Type':blob.type},body:blob})
 .then(function(r){return r.json();}).then(function(r){if(!r.heard){lstat(r.error||'');return hoeren();}chatId=r.id||chatId;
  var v=document.getElementById('lverlauf');v.appendChild(el('div','m user',r.heard));v.appendChild(el('div','m assistant',r.answer||r.error||''));sprechen(r.answer||'');})
 .catch(function(){setTimeout(hoeren,1000);});}
function sprechen(t){if(!t||!live)return hoeren();lstat(T.spreche);
 fetch(mitUl('api/tts'),{method:'POST',headers:{'X-Spirit-Token':tok,'Content-Type':'application/json'},body:JSON.stringify({text:t})})
 .then(function(r){return r.ok?r.blob():null;}).then(function(b){if(!b||!live)return hoeren();ton=new Audio(URL.createObjectURL(b));ton.onended=hoeren;ton.play().catch(hoeren);}).catch(hoeren);}
function news(){api('api/benachrichtigungen?seit=0').then(function(r){var l=document.getElementById('liste');l.innerHTML='';
 (r.items||[]).slice().reverse().forEach(function(n){var z=el('div','z');z.appendChild(el('b',null,(n.titel||n.title||'')+' '));z.appendChild(el('span',null,n.text||''));l.appendChild(z);});});}
function freigaben(){api('api/freigaben').then(function(r){var l=document.getElementById('freigaben');l.innerHTML='';
 (r.freigaben||[]).forEach(function(f){var z=el('div','z',(f.text||f.was||f.operation||'')+' ');['ja','nein'].forEach(function(a){var b=el('button','k',T[a]);
 b.onclick=function(){api('api/freigaben',{body:{id:f.id,antwort:a}}).then(freigaben);};z.appendChild(b);});l.appendChild(z);});
 if(!(r.freigaben||[]).length)l.textContent=T.keine;});}
function drawSmart(){api('api/brain_import?lang='+document.documentElement.lang).then(function(r){var l=document.getElementById('vorschlaege');l.innerHTML='';
 l.appendChild(el('p',null,r.summary||''));(r.proposals||[]).forEach(function(p){var z=el('div','z',(p.category||p.Category||'')+': '+(p.fact||p.Fact||'')+' ');
 [['accept',T.stimmt],['reject',T.stimmtnicht]].forEach(function(a){var b=el('button','k',a[1]);b.onclick=function(){api('api/brain_import/profil',{body:{id:p.id||p.Id,action:a[0]}}).then(drawSmart);};z.appendChild(b);});l.appendChild(z);});});}
// The PC's own windows bring their token in the fragment (#tok=…, &live=1); it is taken once and leaves the address.
function start(){var m=/pair=([A-Za-z0-9]+)/.exec(location.hash),t=/tok=([^&]+)/.exec(location.hash);
 if(t){tok=decodeURIComponent(t[1]);localStorage.setItem('spirit_token',tok);}
 if(location.hash)history.replaceState(null,'',location.pathname+location.search);
 if(m&&!tok){document.getElementById('code').value=m[1];}
 document.getElementById('koppeln').className=tok?'':'an';document.getElementById('app').style.display=tok?'block':'none';
 if(tok){api('api/status').then(function(s){document.getElementById('st').textContent=(s.name||'')+' · '+(s.pc||'');});zeige(liveWunsch?'live':'chat');if(liveWunsch){liveWunsch=false;liveStart();}}}
start();
</script></body></html>";
    }
}

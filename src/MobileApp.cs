using System.Drawing.Imaging;
using System.IO;

namespace ZenvaTra
{
    // The phone app: the page served at "/" (directly or through the relay at /r/<id>/). It pairs with
    // the one-time code (from the QR link "#pair=CODE" or typed), then chats, shows notifications,
    // approvals and the profile proposals ("Spirit klug machen").
    public static class MobileApp
    {
        // The Spirit portrait: the program's logo as PNG, or null.
        public static byte[] Face()
        {
            try
            {
                var img = Look.Logo();
                if (img == null) return null;
                using (var ms = new MemoryStream()) { img.Save(ms, ImageFormat.Png); return ms.ToArray(); }
            }
            catch { return null; }
        }

        public const string Html = @"<!DOCTYPE html>
<html lang=""de""><head><meta charset=""utf-8""><meta name=""viewport"" content=""width=device-width, initial-scale=1"">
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
<section id=""koppeln""><p>Code vom PC eingeben (steht unter dem QR-Code):</p>
<input id=""code"" placeholder=""Code""><input id=""gname"" placeholder=""Name dieses Handys"" style=""margin-top:6px"">
<button class=""k"" onclick=""koppeln()"">Koppeln</button><p id=""kf""></p></section>
<div id=""app"" style=""display:none"">
<nav><button onclick=""zeige('chat')"">Chat</button><button onclick=""zeige('news')"">Neuigkeiten</button><button onclick=""zeige('frei')"">Freigaben</button><button onclick=""zeige('smart')"">Spirit klug machen</button></nav>
<section id=""chat""><div id=""verlauf""></div><textarea id=""frage"" rows=""3"" placeholder=""Frag Spirit …""></textarea><button class=""k"" onclick=""senden()"">Senden</button></section>
<section id=""news""><div id=""liste""></div></section>
<section id=""frei""><div id=""freigaben""></div></section>
<section id=""smart""><h3>Spirit klug machen</h3><div id=""vorschlaege""></div></section>
</div>
<script>
var basis=location.pathname.replace(/[^\/]*$/,''),tok=localStorage.getItem('spirit_token')||'',chatId='';
function api(p,o){o=o||{};o.headers=o.headers||{};if(tok)o.headers['X-Spirit-Token']=tok;if(o.body&&typeof o.body!='string'){o.body=JSON.stringify(o.body);o.headers['Content-Type']='application/json';o.method='POST';}
 return fetch(basis+p,o).then(function(r){if(r.status==401){tok='';localStorage.removeItem('spirit_token');start();throw new Error('401');}return r.json();});}
function el(t,c,x){var e=document.createElement(t);if(c)e.className=c;if(x!=null)e.textContent=x;return e;}
function zeige(id){['chat','news','frei','smart'].forEach(function(s){document.getElementById(s).className=s==id?'an':'';});
 if(id=='news')news();if(id=='frei')freigaben();if(id=='smart')drawSmart();}
function koppeln(){api('api/pair',{body:{code:document.getElementById('code').value,name:document.getElementById('gname').value||navigator.platform}})
 .then(function(r){if(r.token){tok=r.token;localStorage.setItem('spirit_token',tok);start();}else document.getElementById('kf').textContent=r.error||'Code falsch';})
 .catch(function(){document.getElementById('kf').textContent='Code falsch oder abgelaufen';});}
function blase(rolle,text){var v=document.getElementById('verlauf');v.appendChild(el('div','m '+rolle,text));window.scrollTo(0,document.body.scrollHeight);}
function senden(){var f=document.getElementById('frage'),t=f.value.trim();if(!t)return;f.value='';blase('user',t);
 api('api/chat',{body:{id:chatId,text:t,mid:String(Date.now())}}).then(function(r){chatId=r.id||chatId;blase('assistant',r.answer||r.error||'');});}
function news(){api('api/benachrichtigungen?seit=0').then(function(r){var l=document.getElementById('liste');l.innerHTML='';
 (r.items||[]).slice().reverse().forEach(function(n){var z=el('div','z');z.appendChild(el('b',null,(n.titel||n.title||'')+' '));z.appendChild(el('span',null,n.text||''));l.appendChild(z);});});}
function freigaben(){api('api/freigaben').then(function(r){var l=document.getElementById('freigaben');l.innerHTML='';
 (r.freigaben||[]).forEach(function(f){var z=el('div','z',(f.text||f.was||f.operation||'')+' ');['ja','nein'].forEach(function(a){var b=el('button','k',a=='ja'?'Ja':'Nein');
 b.onclick=function(){api('api/freigaben',{body:{id:f.id,antwort:a}}).then(freigaben);};z.appendChild(b);});l.appendChild(z);});
 if(!(r.freigaben||[]).length)l.textContent='Keine offenen Freigaben.';});}
function drawSmart(){api('api/brain_import?lang=de').then(function(r){var l=document.getElementById('vorschlaege');l.innerHTML='';
 l.appendChild(el('p',null,r.summary||''));(r.proposals||[]).forEach(function(p){var z=el('div','z',(p.category||p.Category||'')+': '+(p.fact||p.Fact||'')+' ');
 [['accept','Stimmt'],['reject','Stimmt nicht']].forEach(function(a){var b=el('button','k',a[1]);b.onclick=function(){api('api/brain_import/profil',{body:{id:p.id||p.Id,action:a[0]}}).then(drawSmart);};z.appendChild(b);});l.appendChild(z);});});}
function start(){var m=/pair=([A-Za-z0-9]+)/.exec(location.hash);if(m&&!tok){document.getElementById('code').value=m[1];}
 document.getElementById('koppeln').className=tok?'':'an';document.getElementById('app').style.display=tok?'block':'none';
 if(tok){api('api/status').then(function(s){document.getElementById('st').textContent=(s.name||'')+' · '+(s.pc||'');});zeige('chat');}}
start();
</script></body></html>";
    }
}

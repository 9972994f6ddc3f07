// Die Skriptfunktionen, die die Komponenten über IJSRuntime aufrufen (talvobex.*).
window.talvobex = (() => {
    let aufnahme = null;

    // Mikrofon freigeben, Pegel und Uhr anhalten.
    function aufraeumen() {
        if (!aufnahme) return;
        aufnahme.strom.getTracks().forEach(t => t.stop());
        aufnahme.klang?.close();
        aufnahme = null;
    }

    return {
        schmal: () => window.matchMedia('(max-width: 800px)').matches,

        kopieren: async (html, text) => {
            try {
                await navigator.clipboard.write([new ClipboardItem({
                    'text/html': new Blob([html], { type: 'text/html' }),
                    'text/plain': new Blob([text], { type: 'text/plain' })
                })]);
                return true;
            } catch {
                return false;
            }
        },

        nachUnten: bereich => { bereich.scrollTop = bereich.scrollHeight; },

        amEnde: bereich => bereich.scrollHeight - bereich.scrollTop - bereich.clientHeight < 8,

        gemerkt: schluessel => localStorage.getItem(schluessel),

        merken: (schluessel, wert) => localStorage.setItem(schluessel, wert),

        schrift: wert => { document.documentElement.style.fontSize = wert + 'px'; },

        // Liefert nie einen Fehler, sondern "verweigert: <Name>", wenn das Mikrofon nicht zu haben ist.
        diktatStart: async () => {
            try {
                const strom = await navigator.mediaDevices.getUserMedia({ audio: true });
                const rekorder = new MediaRecorder(strom, { mimeType: 'audio/webm' });
                const teile = [];
                // Das letzte Stück kommt erst nach stop(), wenn aufnahme schon geräumt ist.
                rekorder.ondataavailable = e => teile.push(e.data);
                aufnahme = { strom, rekorder, teile, beginn: Date.now(), klang: null };
                rekorder.start();
                return 'laeuft';
            } catch (e) {
                aufraeumen();
                return 'verweigert: ' + (e?.name || 'Fehler');
            }
        },

        // Pegel in canvas#pegel und Laufzeit in #diktatzeit, bis die Aufnahme endet.
        diktatZeichnen: () => {
            const a = aufnahme;
            const leinwand = document.getElementById('pegel');
            const uhr = document.getElementById('diktatzeit');
            if (!a || !leinwand) return;
            a.klang = new AudioContext();
            const messer = a.klang.createAnalyser();
            a.klang.createMediaStreamSource(a.strom).connect(messer);
            const werte = new Uint8Array(messer.fftSize);
            const stift = leinwand.getContext('2d');
            const farbe = getComputedStyle(leinwand).color;
            const zeichnen = () => {
                if (aufnahme !== a) return;
                messer.getByteTimeDomainData(werte);
                const pegel = Math.sqrt(werte.reduce((s, w) => s + ((w - 128) / 128) ** 2, 0) / werte.length);
                stift.clearRect(0, 0, leinwand.width, leinwand.height);
                stift.fillStyle = farbe;
                stift.fillRect(0, 0, Math.min(1, pegel * 4) * leinwand.width, leinwand.height);
                if (uhr) {
                    const s = Math.floor((Date.now() - a.beginn) / 1000);
                    uhr.textContent = Math.floor(s / 60) + ':' + String(s % 60).padStart(2, '0');
                }
                requestAnimationFrame(zeichnen);
            };
            zeichnen();
        },

        // Beendet die Aufnahme und liefert sie als WebM, base64 ohne "data:"-Vorsatz.
        diktatEnde: () => new Promise(fertig => {
            const a = aufnahme;
            if (!a) return fertig('');
            a.rekorder.onstop = () => {
                const leser = new FileReader();
                leser.onload = () => fertig(leser.result.slice(leser.result.indexOf(',') + 1));
                leser.readAsDataURL(new Blob(a.teile, { type: 'audio/webm' }));
            };
            a.rekorder.stop();
            aufraeumen();
        }),

        diktatAbbrechen: () => {
            if (!aufnahme) return;
            aufnahme.rekorder.onstop = null;
            aufnahme.rekorder.stop();
            aufraeumen();
        }
    };
})();

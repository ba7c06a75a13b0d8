/*
 * Serves a pairing page where a device enters the code shown on the main register. pair() trims
 * the input, does nothing when it is empty, and posts it as {code} to /api/auth/pair. On success
 * the returned token is stored in localStorage under posveep_token. The browser then goes to /kds
 * when deviceType is KDS and to /waiter for any other type. Otherwise an alert reports an invalid
 * or expired code.
 */
namespace BravoLia.Application.LocalServer.WebApps;

public static class PairingWebApp
{
    public static string GetHtml()
    {
        // The input's maxlength of 7 fits a code written as three digits, a dash and three digits,
        // like the placeholder. Only whitespace is trimmed, so the dash is sent as typed.
        return @"<!DOCTYPE html>
<html lang=""fr"">
<head>
    <meta charset=""UTF-8"">
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
    <title>POSVEEP — Appairage Appareil Réseau</title>
    <style>
        * { box-sizing: border-box; margin: 0; padding: 0; font-family: sans-serif; }
        body { background: #0f172a; color: #fff; display: flex; align-items: center; justify-content: center; height: 100vh; padding: 20px; }
        .card { background: #1e293b; border: 1px solid #334155; border-radius: 16px; padding: 28px; width: 100%; max-width: 380px; text-align: center; }
        h2 { font-size: 20px; color: #38bdf8; margin-bottom: 8px; }
        p { font-size: 13px; color: #94a3b8; margin-bottom: 20px; }
        input { width: 100%; background: #0f172a; border: 2px solid #334155; border-radius: 10px; color: #fff; padding: 14px; font-size: 24px; font-weight: bold; text-align: center; letter-spacing: 4px; margin-bottom: 16px; }
        button { width: 100%; background: #2563eb; color: #fff; border: none; border-radius: 10px; padding: 14px; font-size: 15px; font-weight: bold; cursor: pointer; }
    </style>
</head>
<body>
    <div class=""card"">
        <h2>🔗 APPAIRER CET APPAREIL</h2>
        <p>Entrez le code d'association généré sur la Caisse Principale :</p>
        <input type=""text"" id=""pin"" placeholder=""482-915"" maxlength=""7"">
        <button onclick=""pair()"">CONNECTER L'APPAREIL</button>
    </div>
    <script>
        async function pair() {
            const pin = document.getElementById('pin').value.trim();
            if (!pin) return;
            const res = await fetch('/api/auth/pair', {
                method: 'POST',
                headers: {'Content-Type':'application/json'},
                body: JSON.stringify({ code: pin })
            });
            const data = await res.json();
            if (data.success) {
                localStorage.setItem('posveep_token', data.token);
                if (data.deviceType === 'KDS') location.href = '/kds';
                else location.href = '/waiter';
            } else {
                alert('Code invalide ou expiré !');
            }
        }
    </script>
</body>
</html>";
    }
}

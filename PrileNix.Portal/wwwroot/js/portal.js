// The functions the portal's components call through JS interop (PortalCaptcha, PortalJs, Setup).
// It is a file because the portal's Content-Security-Policy allows no inline script.
window.tfcPortal = (function () {
    const widgets = {};
    const scripts = {};

    // The provider's script is loaded once per URL; the widget is rendered into the element by id.
    function loadScript(url) {
        if (!scripts[url]) {
            scripts[url] = new Promise(function (resolve, reject) {
                const script = document.createElement('script');
                script.src = url;
                script.async = true;
                script.onload = resolve;
                script.onerror = reject;
                document.head.appendChild(script);
            });
        }
        return scripts[url];
    }

    return {
        captcha: {
            render: async function (id, siteKey, scriptUrl) {
                await loadScript(scriptUrl);
                const element = document.getElementById(id);
                if (element && window.turnstile) {
                    widgets[id] = window.turnstile.render(element, { sitekey: siteKey });
                }
            },
            token: function (id) {
                return widgets[id] !== undefined && window.turnstile
                    ? (window.turnstile.getResponse(widgets[id]) || '')
                    : '';
            },
            reset: function (id) {
                if (widgets[id] !== undefined && window.turnstile) {
                    window.turnstile.reset(widgets[id]);
                }
            }
        },

        // Saves the bytes under the given name through a temporary object URL.
        download: function (fileName, content, contentType) {
            const blob = new Blob([content], { type: contentType });
            const url = URL.createObjectURL(blob);
            const link = document.createElement('a');
            link.href = url;
            link.download = fileName;
            document.body.appendChild(link);
            link.click();
            link.remove();
            setTimeout(function () { URL.revokeObjectURL(url); }, 10000);
        },

        // Returns the fragment (without '#') and removes it from the address, so a link's token
        // does not stay in the address bar or the history.
        takeFragment: function () {
            const fragment = window.location.hash.replace(/^#/, '');
            if (fragment) {
                history.replaceState(history.state, '', window.location.pathname + window.location.search);
            }
            return fragment;
        }
    };
})();

// The error bar's buttons, wired here since the page holds no inline handlers.
document.addEventListener('click', function (e) {
    if (e.target.closest && e.target.closest('#blazor-error-ui .dismiss')) {
        document.getElementById('blazor-error-ui').style.display = 'none';
    }
});

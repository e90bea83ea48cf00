// The functions the staff client (PrileNix.Client) and its plugins call through IJSRuntime as "prilenix.*".
(function () {
    const narrowQuery = "(max-width: 900px)";
    const darkQuery = "(prefers-color-scheme: dark)";
    const themeKey = "prilenix.theme";
    let menuRef = null;
    let themeRef = null;
    let titlePrefix = "";
    let titleObserver = null;
    let barcodeStream = null;
    let barcodeTimer = null;

    // A component may be gone (its reference released) by the time the page calls it back.
    function call(ref, method, ...args) {
        return ref ? ref.invokeMethodAsync(method, ...args).catch(() => {}) : Promise.resolve();
    }

    function effectiveTheme(theme) {
        return !theme || theme === "system"
            ? (matchMedia(darkQuery).matches ? "dark" : "light")
            : theme;
    }

    function setTheme(theme) {
        const effective = effectiveTheme(theme);
        document.documentElement.setAttribute("data-theme", effective);
        return effective;
    }

    function download(url, fileName) {
        const a = document.createElement("a");
        a.href = url;
        a.download = fileName || "";
        document.body.appendChild(a);
        a.click();
        a.remove();
    }

    window.prilenix = {
        theme: {
            // The stored choice, applied, and the OS light/dark reported back while following "system".
            init(ref) {
                themeRef = ref;
                const theme = localStorage.getItem(themeKey) || "system";
                matchMedia(darkQuery).addEventListener("change", () => {
                    const current = localStorage.getItem(themeKey) || "system";
                    if (current === "system" && themeRef)
                        call(themeRef, "OnSystemChanged", setTheme(current));
                });
                return { theme: theme, effective: setTheme(theme) };
            },
            apply(theme) {
                localStorage.setItem(themeKey, theme);
                return setTheme(theme);
            }
        },
        menu: {
            // Reports narrow/wide now and on every change; Escape closes the sliding menu.
            watch(ref) {
                menuRef = ref;
                const query = matchMedia(narrowQuery);
                query.addEventListener("change", e => call(menuRef, "SetNarrow", e.matches));
                document.addEventListener("keydown", e => {
                    if (e.key === "Escape" && document.querySelector(".app-sidebar-open")) prilenix.menu.close();
                });
                return query.matches;
            },
            open() {
                const menu = document.getElementById("app-menu");
                if (menu) menu.focus({ preventScroll: true });
            },
            close() {
                return call(menuRef, "MenuClosed");
            }
        },
        dialogs: {
            // F1 inside the dialog (or edit page) toggles its help.
            attach(id, ref) {
                const element = document.getElementById(id);
                if (!element || element.dataset.attached) return;
                element.dataset.attached = "true";
                element.addEventListener("keydown", e => {
                    if (e.key === "F1") {
                        e.preventDefault();
                        call(ref, "ShowHelp");
                    }
                });
            },
            // A dialog with unsaved changes makes the browser ask before the page is left.
            setUnsaved(id, unsaved) {
                const element = document.getElementById(id);
                if (element) element.dataset.unsaved = unsaved ? "true" : "false";
            }
        },
        elementRect(id) {
            const element = document.getElementById(id);
            if (!element) return null;
            const r = element.getBoundingClientRect();
            return [r.x, r.y, r.width, r.height];
        },
        viewport() {
            return [window.innerWidth, window.innerHeight];
        },
        scrollTo(top) {
            window.scrollTo(0, top);
        },
        scrollTop() {
            return Math.round(window.scrollY);
        },
        scrollToId(id) {
            const element = document.getElementById(id);
            if (element) element.scrollIntoView({ block: "start" });
        },
        sessionGet(key) {
            return sessionStorage.getItem(key);
        },
        sessionSet(key, value) {
            sessionStorage.setItem(key, value);
        },
        localGet(key) {
            return localStorage.getItem(key);
        },
        localSet(key, value) {
            localStorage.setItem(key, value);
        },
        createObjectUrl(bytes, contentType) {
            return URL.createObjectURL(new Blob([bytes], { type: contentType }));
        },
        downloadText(fileName, text) {
            const url = URL.createObjectURL(new Blob([text], { type: "text/plain;charset=utf-8" }));
            download(url, fileName);
            setTimeout(() => URL.revokeObjectURL(url), 1000);
        },
        downloadUrl(url, fileName) {
            download(url, fileName);
            if (url.startsWith("blob:")) setTimeout(() => URL.revokeObjectURL(url), 1000);
        },
        openInNewTab(url) {
            window.open(url, "_blank", "noopener");
        },
        // Links in a help chapter open the chapter in the panel: "help/key#anchor" or "#anchor".
        helpLinks(body, ref) {
            if (!body || body.dataset.helpLinks) return;
            body.dataset.helpLinks = "true";
            body.addEventListener("click", e => {
                const link = e.target.closest("a[href]");
                if (!link) return;
                const href = link.getAttribute("href");
                const chapter = href.match(/^\/?help\/(.*)$/);
                if (chapter) {
                    e.preventDefault();
                    call(ref, "OpenChapterAsync", decodeURIComponent(chapter[1]));
                } else if (href.startsWith("#")) {
                    e.preventDefault();
                    prilenix.scrollToId(href.substring(1));
                }
            });
        },
        pageTitle() {
            return titlePrefix && document.title.startsWith(titlePrefix)
                ? document.title.substring(titlePrefix.length)
                : document.title;
        },
        // Keeps the prefix in front of every later title the pages set; an empty one takes the old prefix off.
        markTitle(prefix) {
            if (titlePrefix) document.title = prilenix.pageTitle();
            titlePrefix = prefix;
            const mark = () => {
                if (!document.title.startsWith(titlePrefix)) document.title = titlePrefix + document.title;
            };
            mark();
            const title = document.querySelector("title");
            if (title && !titleObserver) (titleObserver = new MutationObserver(mark)).observe(title, { childList: true, characterData: true, subtree: true });
        },
        // The camera into the <video> element, with the browser's BarcodeDetector; each code read goes to OnBarcode.
        async startBarcodeScanById(videoId, ref) {
            if (!("BarcodeDetector" in window) || !navigator.mediaDevices) return false;
            const video = document.getElementById(videoId);
            if (!video) return false;
            barcodeStream = await navigator.mediaDevices.getUserMedia({ video: { facingMode: "environment" } });
            video.srcObject = barcodeStream;
            await video.play();
            const detector = new BarcodeDetector();
            let last = null;
            barcodeTimer = setInterval(async () => {
                const codes = await detector.detect(video).catch(() => []);
                if (codes.length && codes[0].rawValue !== last) {
                    last = codes[0].rawValue;
                    call(ref, "OnBarcode", last);
                }
            }, 400);
            return true;
        },
        stopBarcodeScan() {
            if (barcodeTimer) clearInterval(barcodeTimer);
            if (barcodeStream) barcodeStream.getTracks().forEach(t => t.stop());
            barcodeTimer = null;
            barcodeStream = null;
        }
    };

    window.addEventListener("beforeunload", e => {
        if (document.querySelector("[data-unsaved='true']")) {
            e.preventDefault();
            e.returnValue = "";
        }
    });
})();

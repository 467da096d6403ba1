// Browser-side helpers the client calls through JS interop.

// The device this app runs on: kept across reloads.
window.deviceSn = {
    get: () => localStorage.getItem('deviceSn'),
    set: (value) => { localStorage.setItem('deviceSn', value); return value; }
};

window.deviceSecret = {
    get: () => localStorage.getItem('deviceSecret'),
    set: (value) => { localStorage.setItem('deviceSecret', value); return value; }
};

// How often this tab has been sent to the consent page.
window.authZLoopCount = {
    get: () => {
        const value = sessionStorage.getItem('authZLoopCount');
        return value === null ? null : parseInt(value, 10);
    },
    set: (value) => sessionStorage.setItem('authZLoopCount', value)
};

// The culture chosen in the culture selector; read at start.
window.blazorCulture = {
    get: () => localStorage.getItem('BlazorCulture'),
    set: (value) => localStorage.setItem('BlazorCulture', value)
};

// The dark-mode choice of earlier versions ("true"/"false"), until it has been moved over.
window.DarkMode = {
    get: () => localStorage.getItem('DarkMode')
};

window.removeLegacyDarkMode = () => localStorage.removeItem('DarkMode');

window.triggerFileDownload = (fileName, url) => {
    const anchor = document.createElement('a');
    anchor.href = url;
    anchor.download = fileName ?? '';
    document.body.appendChild(anchor);
    anchor.click();
    anchor.remove();
};

window.downloadFileFromStream = async (fileName, contentStreamReference) => {
    const arrayBuffer = await contentStreamReference.arrayBuffer();
    const url = URL.createObjectURL(new Blob([arrayBuffer]));
    window.triggerFileDownload(fileName, url);
    URL.revokeObjectURL(url);
};

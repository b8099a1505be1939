// Meldevia's script loader: the "Briretro" custom action of a site collection runs it on every page, after
// MeldeviaScriptLoaderVars, with meldeviaInject(...) (see AppLifeCycleManager.SetScriptloader).
function meldeviaInject(version, appUrl, blobUrl, a, b, c, partnerSources, isOnPrem, quickAddButtonDisabled, customModules, d, internalModules, clientId, allowInjectionOnBlockedSites) {
    var head = document.getElementsByTagName("head")[0];
    function addScript(src) {
        var script = document.createElement("script");
        script.src = src;
        script.async = false;
        head.appendChild(script);
    }
    function addStyle(href) {
        var link = document.createElement("link");
        link.rel = "stylesheet";
        link.href = href;
        head.appendChild(link);
    }
    var query = "?v=" + encodeURIComponent(version) + "&SPHostUrl=" + encodeURIComponent(window.location.protocol + "//" + window.location.host);
    window.meldevia = { version: version, appUrl: appUrl, blobUrl: blobUrl, isOnPrem: isOnPrem, clientId: clientId, variables: window.MeldeviaScriptLoaderVars };
    addStyle(appUrl + "Base/Bundles/CssGenerator.aspx" + query);
    addStyle(appUrl + "Base/Bundles/CustomStyling.aspx" + query);
    addScript(appUrl + "Base/Bundles/Configuration.aspx" + query);
    addScript(appUrl + "Base/Bundles/Translations.aspx" + query);
    addScript(appUrl + "Base/Bundles/Templates.aspx" + query);
    (internalModules || []).concat(customModules || []).forEach(function (module) {
        (module.Sources || module.Scripts || []).forEach(addScript);
    });
    (partnerSources || []).forEach(addScript);
    addScript(appUrl + "Base/Bundles/CustomScripts.aspx" + query);
}

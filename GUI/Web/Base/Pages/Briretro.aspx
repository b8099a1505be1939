<%@ Page Language="C#" AutoEventWireup="true" Inherits="GUI.Web.Base.Pages.Briretro" %>
<!DOCTYPE html>
<html>
<head>
    <meta charset="utf-8" />
    <title>Meldevia</title>
    <script>
        var meldeviaAdmin = {
            version: "<%# GetMeldeviaVersion %>",
            sessionId: "<%# SessionId %>",
            iframeModulesEnabled: <%# IframeModulesEnabled %>,
            blobUrl: "<%# BlobUrl %>",
            partnerModules: <%# PartnerModulesBundle %>,
            internalModules: <%# InternalModules %>,
            msalConfig: { auth: <%# MsalConfigAuth %> },
            loginScopes: <%# LoginAuthScopes %>,
            spHostUrl: "<%# SPHostUrl %>",
            spLanguage: "<%# SPLanguage %>",
            spClientTag: "<%# SPClientTag %>",
            spProductNumber: "<%# SPProductNumber %>",
            tabs: {
                modules: <%# IsModulesTabAvailable.ToString().ToLower() %>,
                customModules: <%# IsCustomModulesTabAvailable.ToString().ToLower() %>,
                admin: <%# IsAdminTabAvailable.ToString().ToLower() %>,
                analytics: <%# IsAnalyticsTabAvailable.ToString().ToLower() %>
            }
        };
        <%# MeldeviaClientSideFeatureToggles %>
    </script>
</head>
<body>
    <div id="meldevia-admin"></div>
</body>
</html>

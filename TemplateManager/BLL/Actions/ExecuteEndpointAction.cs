/*
 * Calls a remote HTTP endpoint as a provisioning step by posting form values and returning the
 * response body as a UTF-8 string. Post values and the URL both get variable replacement. Three
 * headers carry the current user's token for the site URL, the app URL and a no-cache directive.
 * The nested web client raises the request timeout, and any failure is rethrown as a plain
 * exception naming the URL.
 */
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.WebParts;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Serialization;
using TemplateManager.BLL.Actions.Attributes;

namespace TemplateManager.BLL.Actions
{
    [Serializable]
    [AceSnippet(@"<Action xsi:type=""ExecuteEndpointAction"">
    <Url>${1:Url}</Url>
    <PostValues>
        <PostValue name=""WebUrl"">${2:{Web.FullUrl\}}</PostValue>        
    </PostValues>
</Action>${0}")]
    public class ExecuteEndpointAction : SiteProvisioningAction
    {
        [XmlElement("Url")]
        public string Url { get; set; }


        [XmlArray("PostValues")]
        [XmlArrayItem("PostValue")]
        public PostValue[] parameters { get; set; }

        protected override object Execute(ActionUtils actionUtils)
        {
            var postData = new NameValueCollection();

            //Add the POST-parametters to the namevalue collection.
            parameters?.ToList().ForEach(p => postData.Add(p.name, actionUtils.ReplaceVariables(p.value)));

            // The resolved URL is written back to the property, so this instance keeps it after
            // running.
            Url = actionUtils.ReplaceVariables(Url);

            var client = new ExecuteEndpointWebClient();
            client.Headers.Add("MeldeviaSPToken", actionUtils.SharepointContextFactory.GetCurrentUserToken(actionUtils.Context.Site.EnsureProperty(s => s.Url)));
            client.Headers.Add("x-meldevia-appurl", actionUtils.AppSettingsManager.AppUrl);
            client.Headers.Add("Cache-Control", "no-cache");

            try
            {
                // UploadValues sends the collection form-encoded with POST.
                var responsebytes = client.UploadValues(Url, postData);

                return Encoding.UTF8.GetString(responsebytes);
            }
            catch (Exception ex)
            {
                // Only the original message is carried over, and the new exception has no inner
                // exception.
                throw new Exception("An error occured, while executing remote endpoint: '" + Url + "': " + ex.Message);
            }
        }

        [Serializable]
        public class PostValue
        {
            [XmlAttribute("name")]
            public string name { get; set; }

            [XmlText]
            public string value { get; set; }
        }

        private class ExecuteEndpointWebClient : WebClient
        {
            protected override WebRequest GetWebRequest(Uri address)
            {
                // The timeout is set to 15 × 60000 ms = 900000 ms, which is 15 minutes.
                var request = base.GetWebRequest(address);
                //15 minutes
                request.Timeout = 15 * 60000;
                return request;
            }
        }
    }
}

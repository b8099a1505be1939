/*
 * Finds the SharePoint sub-web and news list that hold synchronized noticeboard data, and creates
 * them when they are absent, along with the site columns and content type the list uses. Web and
 * List are lazy and cache their results in fields: the first read of List reads Web, which opens
 * the sub-web or builds it. A missing resource is detected by catching a ServerException whose
 * server error type name is FileNotFoundException. EnsureNewFields runs whenever the web is first
 * resolved and adds any of three later columns that are missing, so the content type gains them on
 * existing webs too.
 */
using Microsoft.SharePoint.Client;
using System;
using System.Linq;
using System.Security;
using Briretro.BLL.Datastore;
using Briretro.BLL.Managers;
using System.Xml.XPath;
using System.Linq.Expressions;
using Microsoft.SharePoint.Client.Taxonomy;

namespace Noticeboard.BLL.SharePointSync.Data.SharePoint
{
    public class NoticeboardDatastore : INoticeboardDatastore
    {
        /// <summary>
        /// Serves as the sub-web's title and as its URL segment, both when opening and when
        /// creating it.
        /// </summary>
        private const string NoticeboardStorageWeb = "Noticeboard";
        /// <summary>
        /// Team site template, used only when the sub-web is created.
        /// </summary>
        private const string NoticeboardStorageWebTemplate = "STS#0";
        /// <summary>
        /// Title of the created list and last segment of the path the list is looked up by.
        /// </summary>
        private const string NewsListUrl = "News";
        /// <summary>
        /// Fixed ID used to create the news content type and to find it again: in the web's content
        /// type check, when attaching it to the list, and when adding columns to it.
        /// </summary>
        private const string NoticeBoardNewsContentTypeId = "0x0100CAC32B6B87CA4EE3810C8BBB24F1875E";

        private readonly IDatastore _datastore;
        private readonly IConfigurationManager _configurationManager;
        private readonly ILogger _logger;
        /// <summary>
        /// Cached by List; stays null until a lookup or creation succeeds.
        /// </summary>
        private List _list;
        /// <summary>
        /// Cached by Web; List relies on reading Web first so this is set before it is used
        /// directly.
        /// </summary>
        private Web _web;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="datastore">So we can get the context object, web and list.</param>
        public NoticeboardDatastore(IDatastore datastore, IConfigurationManager configurationManager, ILogger logger)
        {
            _datastore = datastore;
            _configurationManager = configurationManager;
            _logger = logger;
        }

        /// <summary>
        /// Accesses the ClientContext created by the datastore object.
        /// </summary>
        /// <value>A ClientContext object.</value>
        public ClientContext Context
        {
            // Fetched from the datastore on every read, not cached here; Web, List and
            // EnsureNewFields all queue and send their requests through it.
            get { return _datastore.GetContext(); }
        }

        /// <summary>
        /// Returns the news list of the storage sub-web, creating and configuring it on first use
        /// when the lookup reports it as not found.
        /// </summary>
        public List List
        {
            get
            {
                // get list if needed.
                if (_list == null)
                {
                    try
                    {
                        // Reading Web here also sets _web, which the next line uses directly; its
                        // Url has to be loaded before it can be concatenated.
                        Context.Load(Web, w => w.Url); // web.Url is needed below.
                        Context.ExecuteQueryRetry();
                        // The list is addressed by path: for a web Url ending in /Noticeboard, the
                        // request goes to /Noticeboard/lists/News. A missing list only surfaces as
                        // a ServerException at the following ExecuteQueryRetry.
                        var list = Web.GetList(_web.Url + "/lists/" + NewsListUrl);
                        Context.ExecuteQueryRetry();
                        // Assigned only after the query succeeds, so a failed lookup leaves the
                        // cache null.
                        _list = list;
                    }
                    catch (ServerException ex)
                    {   // bad idea to look at servertypname instead of officialerrorcode
                        // Only a not-found error leads to creating the list; any other server
                        // error is rethrown.
                        if (ex.ServerErrorTypeName.Equals("System.IO.FileNotFoundException"))
                        {   // Create list.
                            var creator = new ListCreationInformation();
                            creator.Title = NewsListUrl;
                            // With no explicit Url, the title also becomes the list's URL segment,
                            // which is the path the lookup above expects.
                            creator.TemplateType = (int)ListTemplateType.GenericList;
                            _list = Web.Lists.Add(creator);
                            // The list has to exist on the server before the settings below can be
                            // changed and saved.
                            Context.ExecuteQueryRetry(); // Initialise list object properties.
                            _list.EnableFolderCreation = true;
                            _list.ContentTypesEnabled = true;
                            // Gives the list its own permissions without copying the parent's role
                            // assignments (first false) and without clearing child scopes (second
                            // false).
                            _list.BreakRoleInheritance(false, false);
                            _list.Update();
                            Context.ExecuteQueryRetry();
                            // Fetches the news content type by its fixed ID from the storage web
                            // and attaches it, so list items can use the noticeboard columns.
                            var contentType = _web.ContentTypes.GetById(NoticeBoardNewsContentTypeId);
                            _list.ContentTypes.AddExistingContentType(contentType);
                            Context.Load(_list, l => l.ContentTypes);
                            Context.ExecuteQueryRetry();
                        }
                        else
                            throw ex;
                    }
                }
                return _list;
            }
        }

        /// <summary>
        /// Returns the storage sub-web. It opens the web by relative URL or, if that reports not
        /// found, creates it with its content type and columns; every path ends by running
        /// EnsureNewFields.
        /// </summary>
        public Web Web
        {
            get
            {
                // get web if needed.
                if (_web == null)
                {
                    try
                    {
                        // OpenWeb only queues the request; a missing web shows up as a
                        // ServerException from the following query.
                        _web = Context.Site.OpenWeb(NoticeboardStorageWeb);
                        Context.ExecuteQueryRetry();

                        // Add new fields only if needed
                        EnsureNewFields();
                    }
                    catch (ServerException ex) when (ex.ServerErrorTypeName.Equals("System.IO.FileNotFoundException"))
                    {   // if web does not exist, create it.
                        // Created under Context.Web with the team site template and inherited
                        // permissions. A ServerException with any other type name is not caught by
                        // the filter and propagates.
                        _web = Context.Web.Webs.Add(new WebCreationInformation {Title = NoticeboardStorageWeb , Description = "Storage site for Noticeboard" , Url = NoticeboardStorageWeb , UseSamePermissionsAsParentSite = true , WebTemplate = NoticeboardStorageWebTemplate});
                        // The content types are loaded so the check below can read each StringId.
                        Context.Load(_web.ContentTypes);
                        Context.ExecuteQueryRetry();

                        // Only create content types one per SITECOLLECTION
                        if (_web.ContentTypes.Select(c => c.StringId).Contains(NoticeBoardNewsContentTypeId))
                        {
                            // Add new fields only if needed
                            EnsureNewFields();
                        }
                        else
                        {
                            // Created with the fixed ID so that later GetById calls find it.
                            var contentType = _web.ContentTypes.Add(new ContentTypeCreationInformation{Description = "Used to store syncronized Noticeboard news", Group = "Meldevia", Id = NoticeBoardNewsContentTypeId, Name = "Meldevia Noticeboard News"});
                            Context.ExecuteQueryRetry();

                            // Seven site columns are defined from XML with fixed field IDs.
                            // AddFieldInternalNameHint makes each Name attribute the internal
                            // name, which EnsureNewFields looks up later, and true adds each
                            // column to the default view.
                            string idFieldXml = "<Field ID=\"{6087AEA2-0637-46F4-9C18-8B6B9B5A7890}\" Scope=\"Web\" SourceID=\"http://schemas.microsoft.com/sharepoint/v3\" Name=\"W365_NoticeboardId\" StaticName=\"W365_NoticeboardId\" DisplayName =\"Noticeboard Id\" Group=\"Meldevia Noticeboard\" Type=\"Integer\" Commas=\"FALSE\" />";
                            var idField = _web.Fields.AddFieldAsXml(idFieldXml, true, AddFieldOptions.AddFieldInternalNameHint);
                            string headingFieldXml = "<Field ID=\"{12600E56-C1C4-4984-992F-38220D9D14B8}\" Scope=\"Web\" SourceID=\"http://schemas.microsoft.com/sharepoint/v3\" Name=\"W365_NoticeboardHeading\" StaticName=\"W365_NoticeboardHeading\" DisplayName =\"Noticeboard Heading\" Group=\"Meldevia Noticeboard\" Type=\"Text\" />";
                            var headingField = _web.Fields.AddFieldAsXml(headingFieldXml, true, AddFieldOptions.AddFieldInternalNameHint);
                            string startdateFieldXml = "<Field ID=\"{3F336176-ECF8-438D-A65B-B7DEBEC75B48}\" Scope=\"Web\" SourceID=\"http://schemas.microsoft.com/sharepoint/v3\" Name=\"W365_NoticeboardStartdate\" StaticName=\"W365_NoticeboardStartdate\" DisplayName =\"Noticeboard Startdate\" Group=\"Meldevia Noticeboard\" Type=\"DateTime\" Format=\"DateTime\" />";
                            var startdateField = _web.Fields.AddFieldAsXml(startdateFieldXml, true, AddFieldOptions.AddFieldInternalNameHint);
                            string authorFieldXml = "<Field ID=\"{ED3768FB-39F3-428C-BE3F-3CA403573AB2}\" Scope=\"Web\" SourceID=\"http://schemas.microsoft.com/sharepoint/v3\" Name=\"W365_NoticeboardAuthor\" StaticName=\"W365_NoticeboardAuthor\" DisplayName =\"Noticeboard Author\" Group=\"Meldevia Noticeboard\" Type=\"UserMulti\" UserSelectionMode=\"PeopleOnly\" Mult=\"FALSE\" />";
                            var authorField = _web.Fields.AddFieldAsXml(authorFieldXml, true, AddFieldOptions.AddFieldInternalNameHint);
                            string channelsFieldXml = "<Field ID=\"{F6DCE7D8-23A2-4F60-866B-92BCD19DBBBD}\" Scope=\"Web\" SourceID=\"http://schemas.microsoft.com/sharepoint/v3\" Name=\"W365_NoticeboardChannels\" StaticName=\"W365_NoticeboardChannels\" DisplayName =\"Noticeboard Channels\" Group=\"Meldevia Noticeboard\" Type=\"Text\" />";
                            var channelsField = _web.Fields.AddFieldAsXml(channelsFieldXml, true, AddFieldOptions.AddFieldInternalNameHint);
                            string contentFieldXml = "<Field ID=\"{99BE2845-B4F8-4094-BEF9-F65DA0A895C4}\" Scope=\"Web\" SourceID=\"http://schemas.microsoft.com/sharepoint/v3\" Name=\"W365_NoticeboardContent\" StaticName=\"W365_NoticeboardContent\" DisplayName =\"Noticeboard Content\" Group=\"Meldevia Noticeboard\" Type=\"HTML\" RichText=\"TRUE\" RichTextMode=\"FullHtml\" />";
                            var contentField = _web.Fields.AddFieldAsXml(contentFieldXml, true, AddFieldOptions.AddFieldInternalNameHint);
                            string commentsFieldXml = "<Field ID=\"{54629CCD-BC13-4234-B7D4-E6B39CBB170D}\" Scope=\"Web\" SourceID=\"http://schemas.microsoft.com/sharepoint/v3\" Name=\"W365_NoticeboardComments\" StaticName=\"W365_NoticeboardComments\" DisplayName =\"Noticeboard Comments\" Group=\"Meldevia Noticeboard\" Type=\"HTML\" RichText=\"TRUE\" RichTextMode=\"FullHtml\" />";
                            var commentsField = _web.Fields.AddFieldAsXml(commentsFieldXml, true, AddFieldOptions.AddFieldInternalNameHint);
                            // All seven column additions go in one batch, so the returned field
                            // objects exist on the server before they are linked.
                            Context.ExecuteQueryRetry();
                            contentType.FieldLinks.Add(new FieldLinkCreationInformation{Field = idField});
                            contentType.FieldLinks.Add(new FieldLinkCreationInformation { Field = headingField });
                            contentType.FieldLinks.Add(new FieldLinkCreationInformation { Field = startdateField });
                            contentType.FieldLinks.Add(new FieldLinkCreationInformation { Field = authorField });
                            contentType.FieldLinks.Add(new FieldLinkCreationInformation { Field = channelsField });
                            contentType.FieldLinks.Add(new FieldLinkCreationInformation { Field = contentField });
                            contentType.FieldLinks.Add(new FieldLinkCreationInformation { Field = commentsField });
                            // Update(true) pushes the new field links down to content types that
                            // inherit from this one.
                            contentType.Update(true);
                            Context.ExecuteQueryRetry();
                            // The comments column now exists, so this call goes on to the
                            // language-code and tags checks.
                            EnsureNewFields();
                        }
                    }
                }
                return _web;
            }
        }

        /// <summary>
        /// Checks three columns by internal name or title, adds any missing one to the web and
        /// links it to the news content type. Any exception from a probe query is taken to mean the
        /// column is missing. The comments and language-code columns are added without conditions
        /// and their errors reach the caller; the tags column is added only when configuration
        /// enables it and names a term store and term set, and its errors are only logged. Requires
        /// _web to be set, which Web ensures before calling it.
        /// </summary>
        private void EnsureNewFields()
        {
            // If newly added fields are not included, add the fields to the ContentType
            try
            {
                // The probe succeeds only if a column with this internal name or title exists; the
                // loaded object itself is not used.
                var W365_NoticeboardComments = _web.Fields.GetByInternalNameOrTitle("W365_NoticeboardComments");
                Context.Load(W365_NoticeboardComments);
                Context.ExecuteQueryRetry();
            }
            catch (Exception)
            {
                // The content type is loaded before the new field link is added to it.
                var newsContentType = _web.ContentTypes.GetById(NoticeBoardNewsContentTypeId);
                Context.Load(newsContentType);
                Context.ExecuteQueryRetry();

                // Same definition and field ID as when the web is first built, so both paths yield
                // the same column.
                string commentsFieldXml = "<Field ID=\"{54629CCD-BC13-4234-B7D4-E6B39CBB170D}\" Scope=\"Web\" SourceID=\"http://schemas.microsoft.com/sharepoint/v3\" Name=\"W365_NoticeboardComments\" StaticName=\"W365_NoticeboardComments\" DisplayName =\"Noticeboard Comments\" Group=\"Meldevia Noticeboard\" Type=\"HTML\" RichText=\"TRUE\" RichTextMode=\"FullHtml\" />";
                var commentsField = _web.Fields.AddFieldAsXml(commentsFieldXml, true, AddFieldOptions.AddFieldInternalNameHint);
                // The field has to exist on the server before a link to it can be created.
                Context.ExecuteQueryRetry();

                newsContentType.FieldLinks.Add(new FieldLinkCreationInformation { Field = commentsField });
                // Pushes the new link to inheriting content types, such as the list's copy.
                newsContentType.Update(true);
                Context.ExecuteQueryRetry();
            }

            try
            {
                var W365_NoticeboardLanguageCode = _web.Fields.GetByInternalNameOrTitle("W365_NoticeboardLanguageCode");
                Context.Load(W365_NoticeboardLanguageCode);
                Context.ExecuteQueryRetry();
            }
            catch (Exception)
            {
                var newsContentType = _web.ContentTypes.GetById(NoticeBoardNewsContentTypeId);
                Context.Load(newsContentType);
                Context.ExecuteQueryRetry();

                // Plain text column, added whenever it is missing, with no configuration check.
                string languageFieldXml = "<Field ID=\"{3adb99a7-f65b-4ee1-83f1-0aefb940d99a}\" Scope=\"Web\" SourceID=\"http://schemas.microsoft.com/sharepoint/v3\" Name=\"W365_NoticeboardLanguageCode\" StaticName=\"W365_NoticeboardLanguageCode\" DisplayName =\"Noticeboard Language code\" Group=\"Meldevia Noticeboard\" Type=\"Text\" />";
                var languageField = _web.Fields.AddFieldAsXml(languageFieldXml, true, AddFieldOptions.AddFieldInternalNameHint);
                Context.ExecuteQueryRetry();

                newsContentType.FieldLinks.Add(new FieldLinkCreationInformation { Field = languageField });
                newsContentType.Update(true);
                Context.ExecuteQueryRetry();
            }

            try
            {
                var W365_NoticeboardTags = _web.Fields.GetByInternalNameOrTitle("W365_NoticeboardTags");
                Context.Load(W365_NoticeboardTags);
                Context.ExecuteQueryRetry();
            }
            catch (Exception)
            {
                _logger.Warn("Field W365_NoticeboardTags missing - trying to add!");
                try
                {
                    // Tags count as enabled only if the tagsEnabled element exists and its text
                    // converts to true; text Convert.ToBoolean cannot parse throws into the catch
                    // below. The configuration is requested again for each XPath read.
                    bool enableTags = _configurationManager.GetMeldeviaConfiguration(true).XPathSelectElement("/Config/Noticeboard/TaggingFeature/tagsEnabled") != null && Convert.ToBoolean(_configurationManager.GetMeldeviaConfiguration(true).XPathSelectElement("/Config/Noticeboard/TaggingFeature/tagsEnabled").Value);
                    // A missing element gives Guid.Empty, which blocks the column below; a present
                    // but malformed value makes Guid.Parse throw, and that error is logged.
                    Guid storeId = _configurationManager.GetMeldeviaConfiguration(true).XPathSelectElement("/Config/Noticeboard/TaggingFeature/selectedTermSet/termStoreId") != null ? System.Guid.Parse(_configurationManager.GetMeldeviaConfiguration(true).XPathSelectElement("/Config/Noticeboard/TaggingFeature/selectedTermSet/termStoreId").Value) : System.Guid.Empty;
                    Guid termSetId = _configurationManager.GetMeldeviaConfiguration(true).XPathSelectElement("/Config/Noticeboard/TaggingFeature/selectedTermSet/termSetId") != null ? System.Guid.Parse(_configurationManager.GetMeldeviaConfiguration(true).XPathSelectElement("/Config/Noticeboard/TaggingFeature/selectedTermSet/termSetId").Value) : System.Guid.Empty;
                    // All three conditions must hold; otherwise the column stays missing and the
                    // warning comes again on the next check.
                    if (enableTags && storeId != System.Guid.Empty && termSetId != System.Guid.Empty)
                    {
                        var newsContentType = _web.ContentTypes.GetById(NoticeBoardNewsContentTypeId);
                        Context.Load(newsContentType);
                        Context.ExecuteQueryRetry();

                        string tagsFieldXml = "<Field ID=\"{27ECEAF8-0407-47F0-8D68-118FB1A07C3D}\" Scope=\"Web\" SourceID=\"http://schemas.microsoft.com/sharepoint/v3\" Name=\"W365_NoticeboardTags\" StaticName=\"W365_NoticeboardTags\" DisplayName =\"Noticeboard Tags\" Group=\"Meldevia Noticeboard\" Type=\"TaxonomyFieldType\" />";
                        // The column is created from XML first, because its taxonomy settings can
                        // only be set once the query has made it exist.
                        var tagsField = _web.Fields.AddFieldAsXml(tagsFieldXml, true, AddFieldOptions.AddFieldInternalNameHint);
                        Context.ExecuteQueryRetry();
                        // CastTo gives a TaxonomyField view of the same field, so the term store
                        // and term set bindings can be set on it.
                        TaxonomyField taxTagsField = Context.CastTo<TaxonomyField>(tagsField);
                        taxTagsField.SspId = storeId;
                        taxTagsField.TermSetId = termSetId;
                        taxTagsField.TargetTemplate = string.Empty;
                        // An empty anchor binds the column to the whole term set rather than a
                        // sub-tree, and each item may hold several tags.
                        taxTagsField.AnchorId = System.Guid.Empty;
                        taxTagsField.AllowMultipleValues = true;
                        taxTagsField.Update();
                        Context.ExecuteQueryRetry();
                        newsContentType.FieldLinks.Add(new FieldLinkCreationInformation { Field = tagsField });
                        newsContentType.Update(true);
                        Context.ExecuteQueryRetry();
                    }
                }
                catch (Exception ex)
                {
                    // Errors in the tags branch are logged and swallowed, so Web and List still
                    // return when tagging cannot be set up.
                    _logger.Error("Error adding W365_NoticeboardTags field", ex);
                }
            }
        }
       
    }
}

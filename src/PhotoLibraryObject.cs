/*
 * Renders a server-side photo gallery for one folder on disk: it lists the subfolders and the JPEG
 * photos there, with thumbnails and an in-page viewer. OnLoad runs fixed steps in order, each one
 * skipped once the shared _error flag is set: resolve paths, run the optional system check, clear
 * cached images, collect folders, collect photos, write or update photos.xml, apply captions, then
 * sort. The state these steps share is the physical and URL paths and the two lists, which
 * RenderContents later writes out as nested HTML tables. OnInit and OnPreRender add the
 * stylesheet, the embedded lytebox script and the hover-fade script that the rendered markup
 * relies on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Xml;

namespace PhotoLibrary
{
    /// <summary>
    /// Chooses whether RenderContents writes the folder cell before or after the photo cell in the
    /// gallery's single table row.
    /// </summary>
    public enum FolderListPlacement
    {
        LeftSide,
        RightSide
    }

    /// <summary>
    /// Markup the designer inserts when the control is dropped from the toolbox; {0} is replaced by
    /// the registered tag prefix.
    /// </summary>
    [ToolboxData("<{0}:PhotoLibraryObject runat=\"server\"></{0}:PhotoLibraryObject>")]
    public class PhotoLibraryObject : WebControl
    {
        /// <summary>
        /// Put into the HTML comment written by RenderCopyright.
        /// </summary>
        private string __Version = "ver 1.02";
        /// <summary>
        /// Raw table cell written by RenderCopyrightLink in the footer row under the gallery.
        /// </summary>
        private string __GenLink = "<td><font style=\"font-family: 'Verdana'; font-size: 9px;\"><a href=\"http://www.drabeza.example\" " +
                                        "target=\"_blank\">Drabeza Photo Gallery ver 1.02</a></font></td>";

        /// <summary>
        /// Taken from HttpContext.Current when the control is constructed, so an instance must be
        /// created during a request.
        /// </summary>
        HttpRequest Request = HttpContext.Current.Request;
        HttpResponse Response = HttpContext.Current.Response;
        HttpServerUtility Server = HttpContext.Current.Server;

        /// <summary>
        /// Holds FolderListItem objects, the optional "up" entry first; GetFolders fills it and
        /// RenderFolderList reads it.
        /// </summary>
        System.Collections.ArrayList FolderList = new System.Collections.ArrayList();
        /// <summary>
        /// Holds PhotoListItem objects built by GetPhotos, then changed in place by LoadAltText and
        /// reordered by SortPhotos before rendering.
        /// </summary>
        System.Collections.ArrayList PhotoList = new System.Collections.ArrayList();

        // Options...
        private FolderListPlacement _folderplacement = FolderListPlacement.LeftSide;

        /// <summary>
        /// Stays true while no "p" subfolder is being shown; GetFolders adds the back entry only
        /// when it is false.
        /// </summary>
        private bool _isbasepath = true;
        /// <summary>
        /// Set by any step that fails, and always by DoSystemTests when it runs; OnLoad stops at
        /// the next step and RenderContents shows a message instead of the gallery.
        /// </summary>
        private bool _error = false;
        /// <summary>
        /// Only when true does DoSystemTests probe the folder and replace the gallery with its
        /// report.
        /// </summary>
        private bool _dotests = false;
        /// <summary>
        /// When true, photo and folder image URLs are built without the Request.ApplicationPath
        /// prefix.
        /// </summary>
        private bool _islocalmachine = false;

        /// <summary>
        /// 0 means the system-check report, 1 means no PhotoPath was set, 2 means the folder was
        /// not found; RenderContents uses it to pick the message.
        /// </summary>
        private int _errornumber = 0;
        /// <summary>
        /// Largest thumbnail size passed to PhotoListItem.GenerateThumbnail.
        /// </summary>
        private int _maxsize = 150;
        /// <summary>
        /// Width and height in pixels of each generated square folder image.
        /// </summary>
        private int _maxfoldersize = 100;
        /// <summary>
        /// Highest zero-based column index in a photo line, so the default of 4 puts five photos on
        /// each line.
        /// </summary>
        private int _maxphotosinaline = 4;

        /// <summary>
        /// Starts as the PhotoPath value relative to the page folder; GetFolderPaths turns it into
        /// a physical directory path.
        /// </summary>
        private string _path = "";
        /// <summary>
        /// Subfolder being shown, relative to the gallery root and with a leading slash, such as
        /// "/a/b"; empty at the root.
        /// </summary>
        private string _currentpath = "";
        /// <summary>
        /// Parent of _currentpath, used as the back entry's link target; empty means the gallery
        /// root.
        /// </summary>
        private string _prevpath = "";
        /// <summary>
        /// URL path to the shown folder, used to build the image links.
        /// </summary>
        private string _photopath = "";
        /// <summary>
        /// Physical folder where photo thumbnails are cached, always _path plus "/" plus
        /// _thumbname.
        /// </summary>
        private string _thumbsavepath = "";
        /// <summary>
        /// Name of the thumbnail cache subfolder; GetFolders never lists it as a gallery folder.
        /// </summary>
        private string _thumbname = "_thumbs";
        /// <summary>
        /// Name of the subfolder that caches one composite image per child folder; it is left out
        /// of the folder list too.
        /// </summary>
        private string _foldername = "_folder";
        private string _password = "";
        /// <summary>
        /// HTML report built by DoSystemTests and shown in place of the gallery when _errornumber
        /// is 0.
        /// </summary>
        private string Test_Text = "";
        /// <summary>
        /// Passed to PhotoComparer in SortPhotos.
        /// </summary>
        private SortDirection _sortorder = SortDirection.Descending;

        // Errormessages...
        private string Error_URLNotSupplied = "A url must be supplied to the program";        
        private string Error_InvalidURL = "The supplied url is incorrect";


        // Properties
        public SortDirection SortOrder
        {
            set
            {
                _sortorder = value;
            }
        }        

        /// <summary>
        /// Stores the count minus one, so the value becomes the last column index RenderPhotoList
        /// allows; setting 4 gives indexes 0 to 3, which is four photos per line.
        /// </summary>
        public int PhotosInARow
        {
            set
            {
                _maxphotosinaline = value - 1;
            }
        }

        public bool IsLocal
        {
            set
            {
                _islocalmachine = value;
            }
        }

        /// <summary>
        /// Folder relative to the hosting page's directory, such as "/photos"; GetFolderPaths
        /// appends it to Server.MapPath(".") without adding a separator.
        /// </summary>
        public string PhotoPath
        {
            set
            {
                _path = value;
            }
        }

        string Password
        {
            set
            {
                _password = value;
            }
        }

        public bool DoTests
        {
            set
            {
                _dotests = value;
            }
        }

        public FolderListPlacement FolderPlacement
        {
            set
            {
                _folderplacement = value;
            }
        }
        
        // Override Methods...
        protected override void OnInit(EventArgs e)
        {
            // Page.Header is non-null only when the page's head element runs at the server, which
            // both header additions below need.
            base.OnInit(e);

            // Initialization
            string registerScript = "<link href='" + Page.ClientScript.GetWebResourceUrl(this.GetType(), "PhotoLibrary.Resources.lytebox.css") + "' rel='stylesheet' type='text/css' />";
            LiteralControl lc = new LiteralControl(registerScript);
            this.Page.Header.Controls.Add(lc);
            
            // CSS
            registerScript = "<style type=\"text/css\"><!--\n";
            
            string spath = Page.ClientScript.GetWebResourceUrl(this.GetType(), "PhotoLibrary.Resources.blank.gif");
            registerScript += "#prevLink, #nextLink{ background: transparent url(" + spath + ") no-repeat; /* Trick IE into showing hover */ }";
            
            spath = Page.ClientScript.GetWebResourceUrl(this.GetType(), "PhotoLibrary.Resources.prev.gif");
            registerScript += "#prevLink:hover, #prevLink:visited:hover { background: url(" + spath + ") left 15% no-repeat; }";

            spath = Page.ClientScript.GetWebResourceUrl(this.GetType(), "PhotoLibrary.Resources.next.gif");
            registerScript += "#nextLink:hover, #nextLink:visited:hover { background: url(" + spath + ") right 15% no-repeat; }";

            registerScript += "--></style>";
            LiteralControl lc2 = new LiteralControl(registerScript);
            this.Page.Header.Controls.Add(lc2);
        }

        protected override void OnPreRender(EventArgs e)
        {
            string finalString;
            // Passes the embedded loading and close image URLs to the client as global variables
            // that the viewer script can read.
            string registerScript = "<script language=\"javascript\" type=\"text/javascript\">";

            string path = Page.ClientScript.GetWebResourceUrl(this.GetType(), "PhotoLibrary.Resources.loading.gif");
            registerScript += "var fileLoadingImage = \"" + path + "\";";
            path = Page.ClientScript.GetWebResourceUrl(this.GetType(), "PhotoLibrary.Resources.close.gif");
            registerScript += "var fileCloseImage = \"" + path + "\";";

            registerScript += "</script>";
            
            // Keyed on the page type and "startvar", so the block is emitted once per page even if
            // several of these controls are on it.
            Page.ClientScript.RegisterClientScriptBlock(Page.GetType(), "startvar", registerScript);

            // Register the lytebox.js javascript
            finalString = Page.ClientScript.GetWebResourceUrl(this.GetType(), "PhotoLibrary.Resources.lytebox.js");            
            // Registered under the key "lytebox.js", so the include also appears only once per
            // page.
            Page.ClientScript.RegisterClientScriptInclude("lytebox.js", finalString);

            // Register mainscript
            registerScript = "<script language=\"JavaScript1.2\" type=\"text/javascript\">\n";
            registerScript += "function high(which2){\n";
            registerScript += "theobject=which2\n";
            // Each tick raises the opacity by 0.1, or by 10 on the IE filter, every 50 ms until it
            // is fully opaque; from the starting 0.3 that takes seven ticks, about 350 ms.
            registerScript += "highlighting=setInterval(\"highlightit(theobject)\",50)\n";
            registerScript += "}\n";
            registerScript += "function low(which2){\n";
            // Stops the running fade and puts the thumbnail back to the dim starting opacity set
            // inline in RenderPhoto.
            registerScript += "clearInterval(highlighting)\n";
            registerScript += "if (which2.style.MozOpacity)\n";
            registerScript += "which2.style.MozOpacity=0.3\n";
            registerScript += "else if (which2.filters)\n";
            registerScript += "which2.filters.alpha.opacity=70\n";
            registerScript += "}\n";
            registerScript += "function highlightit(cur2){\n";
            registerScript += "if (cur2.style.MozOpacity<1)\n";
            registerScript += "cur2.style.MozOpacity=parseFloat(cur2.style.MozOpacity)+0.1\n";
            registerScript += "else if (cur2.filters&&cur2.filters.alpha.opacity<100)\n";
            registerScript += "cur2.filters.alpha.opacity+=10\n";
            registerScript += "else if (window.highlighting)\n";
            registerScript += "clearInterval(highlighting)\n";
            registerScript += "}\n";
            registerScript += "</script>\n";

            Page.ClientScript.RegisterStartupScript(this.GetType(), "mainscript", registerScript);
        }

        protected override void OnLoad(EventArgs e)
        {
            // Must run first because it sets _path, _thumbsavepath and _photopath, which every
            // later step reads.
            GetFolderPaths();
            // Every later step runs only while _error is still false, and _error is checked again
            // after each step.
            bool hasError = CheckForError();

            if (!hasError)
                DoSystemTests();

            hasError = CheckForError();
            if (!hasError)
                RefreshFolderThumbnails();

            hasError = CheckForError();            
            if (!hasError)
                GetFolders();

            hasError = CheckForError();
            if (!hasError)
                GetPhotos();

            hasError = CheckForError();
            // Has to come before LoadAltText, which may replace item.Name with a display name,
            // because the XML entries are matched on the original file name.
            if (!hasError)
                GenerateXML();

            hasError = CheckForError();
            if (!hasError)
                LoadAltText();

            hasError = CheckForError();
            if (!hasError)
                SortPhotos();
        }
                
        /// <summary>
        /// Handles ?RefreshFolder=1 by deleting every file in the current folder's _folder and
        /// _thumbs subfolders. DirectoryInfo.GetFiles throws if either folder is missing;
        /// GetFolders and GetPhotos create them on earlier visits.
        /// </summary>
        void RefreshFolderThumbnails()
        {
            // First we have to check if the folder thumbnails
            // should be regenerated or not
            if (Request.QueryString["RefreshFolder"] != null && Request.QueryString["RefreshFolder"] == "1")
            {
                DirectoryInfo di = new DirectoryInfo(_path + "/" + _foldername);
                FileInfo[] afiDelete = di.GetFiles();

                foreach (FileInfo fi in afiDelete)
                    fi.Delete();

                // Also delete generated thumbnails
                DirectoryInfo dit = new DirectoryInfo(_path + "/" + _thumbname);
                FileInfo[] afitDelete = dit.GetFiles();

                foreach (FileInfo fi in afitDelete)
                    fi.Delete();
            }
        }

        // Checks if the FTP account have the correct permissions to do the things needed
        void DoSystemTests()
        {
            if (!_dotests)
                return;

            Test_Text = "<b>System check:</b> <br /><br />";

            // Creates a temporary folder so we can see if it has the correct permissions
            string strTestFolder = DateTime.Now.Ticks.ToString();
            Test_Text += "Creating folder '" + strTestFolder + "' ... ";

            try
            {
                Directory.CreateDirectory(_path + "/" + strTestFolder);
                Test_Text += "<font color=\"green\">Folder created successfully</font><br />";
            }
            catch (Exception e)
            {
                Test_Text += "<font color=\"red\">Foldercreation failed</font>, errormessage returned: " + e.Message + "<br />";
            }

            // The delete is attempted only if the create left a folder behind, so a failed create
            // skips it.
            if (Directory.Exists(_path + "/" + strTestFolder))
            {
                Test_Text += "Deleting folder '" + strTestFolder + "' ... ";
                
                try
                {
                    Directory.Delete(_path + "/" + strTestFolder);
                    Test_Text += "<font color=\"green\">Folder successfully deleted</font></br >";
                }
                catch (Exception e)
                {
                    Test_Text += "<font color=\"red\">Folder '" + strTestFolder + "' " +
                                    "could not be deleted, delete it manually</font>, errormessage returned: " +
                                    e.Message + "</br >";
                }
            }

            string strTestFile = DateTime.Now.Ticks.ToString() + ".xml";            
            Test_Text += "Creating file '" + strTestFile + "' ... ";
            
            try
            {
                StreamWriter output = new StreamWriter(_path + "/" + strTestFile);
                Test_Text += "<font color=\"green\">File created successfully</font><br />";

                Test_Text += "Writing to file '" + strTestFile + "' ... ";
                output.WriteLine("Systemcheck");
                Test_Text += "<font color=\"green\">Success</font><br />";

                output.Close();
                output.Dispose();
            }
            catch (Exception e)
            {
                Test_Text += "<font color=\"red\">Filecreation failed</font>, errormessage returned: " + e.Message + "<br />";
            }

            // The file may exist even when the write step failed, so deleting it is tried whenever
            // the file is there.
            if (File.Exists(_path + "/" + strTestFile))
            {
                Test_Text += "Deleting file '" + strTestFile + "' ... ";

                try
                {
                    File.Delete(_path + "/" + strTestFile);
                    Test_Text += "<font color=\"green\">File successfully deleted</font></br >";
                }
                catch (Exception e)
                {
                    Test_Text += "<font color=\"red\">File '" + strTestFile + "' " +
                                    "could not be deleted, delete it manually</font>, errormessage returned: " +
                                    e.Message + "</br >";
                }
            }

            // _errornumber is left at 0 so RenderContents shows Test_Text instead of the gallery.
            _error = true;
        }

        bool CheckForError()
        {
            if (_error)
                return true;
            else
                return false;
        }

        void SortPhotos()
        {
            // PhotoComparer receives the chosen direction; ArrayList.Sort reorders PhotoList in
            // place.
            PhotoList.Sort(new PhotoComparer(_sortorder));
        }

        /// <summary>
        /// Reads photos.xml in the current folder. For each photo, the attribute in position 0 is
        /// matched against the file name, a non-empty attribute in position 1 replaces the shown
        /// name, and the attribute in position 2 always becomes the alt text. GenerateXML writes
        /// them as id, name and alt in that order.
        /// </summary>
        void LoadAltText()
        {
            // Load in photos.xml and traverse through the file, assigning alt tags/descriptions
            if (!File.Exists(_path + "/photos.xml"))
                return;

            XmlDocument docPhotos = new XmlDocument();
            // With no resolver, loading the file fetches no external DTDs or entities.
            docPhotos.XmlResolver = null;
            docPhotos.Load(_path + "/photos.xml");
            XmlNode dNode = docPhotos.SelectSingleNode("//album");

            // Loop thru the PhotoList and see if we have alt-descriptions predefined, if so load it
            for (int i=0; i<PhotoList.Count; i++)
            {
                bool bFound = false;
                PhotoListItem item = (PhotoListItem)PhotoList[i];

                // The loop does not break on a match, so when several entries share an id, the
                // last one sets the values.
                for (int j=0; j<dNode.ChildNodes.Count; j++)
                {
                    if (item.Name == dNode.ChildNodes[j].Attributes[0].InnerText)
                    {
                        if (dNode.ChildNodes[j].Attributes[1].InnerText != "")
                            item.Name = dNode.ChildNodes[j].Attributes[1].InnerText;

                        item.Alt = dNode.ChildNodes[j].Attributes[2].InnerText;
                        bFound = true;
                    }
                }

                if (bFound)
                {
                    if (i == 0)
                    {
                        PhotoList.RemoveAt(i);
                        PhotoList.Insert(i, item);
                    }
                    else
                    {
                        PhotoList.RemoveAt(i);
                        PhotoList.Insert(i - 1, item);
                    }
                }
            }
        }

        /// <summary>
        /// Only runs for ?GenerateXml=1. When photos.xml is missing it writes one entry per photo
        /// with empty name and alt for hand editing. When the file exists it appends entries for
        /// photos it lacks and leaves every existing entry, including those of removed photos,
        /// untouched.
        /// </summary>
        void GenerateXML()
        {
            if (Request.QueryString["GenerateXml"] != null && Request.QueryString["GenerateXml"] == "1")
            {
                // If the xml-file isn't already created
                if (!File.Exists(_path + "/photos.xml"))
                {
                    StreamWriter sOut = new StreamWriter(_path + "/photos.xml");
                    sOut.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
                    sOut.WriteLine("<album>");

                    for (int i = 0; i < PhotoList.Count; i++)
                    {
                        PhotoListItem item = (PhotoListItem)PhotoList[i];
                        // The file name is escaped here because the XML is written as plain text;
                        // the DOM path below escapes on save instead.
                        sOut.WriteLine("\t<photo" + " id=\"" + System.Security.SecurityElement.Escape(item.Name) + "\"" + " name=\"\"" + " alt=\"\"" + " />");
                    }

                    sOut.WriteLine("</album>");
                    sOut.Close();
                    sOut.Dispose();
                }
                else
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.Load(_path + "/photos.xml");

                    XmlNode dNode = doc.SelectSingleNode("//album");

                    // File exists, load it and make it work with the new version
                    // Loop thru the Photolist Images and see if they are stored in the xml-file
                    for (int i = 0; i < PhotoList.Count; i++)
                    {
                        bool bFound = false;
                        PhotoListItem item = (PhotoListItem)PhotoList[i];

                        for (int j = 0; j < dNode.ChildNodes.Count; j++)
                        {
                            if (item.Name == dNode.ChildNodes[j].Attributes[0].InnerText)
                            {
                                bFound = true;
                                break;
                            }
                        }

                        // Store the new data
                        if (!bFound)
                        {
                            XmlElement newPhoto = doc.CreateElement("photo");
                            XmlAttribute newId = doc.CreateAttribute("id");
                            XmlAttribute newName = doc.CreateAttribute("name");
                            XmlAttribute newAlt = doc.CreateAttribute("alt");

                            newId.InnerText = item.Name;
                            newPhoto.Attributes.Append(newId);
                            newPhoto.Attributes.Append(newName);
                            newPhoto.Attributes.Append(newAlt);

                            // Photo elements are appended under the album element, so a file
                            // without one fails here.
                            doc.DocumentElement.SelectSingleNode("//album").AppendChild(newPhoto);
                        }
                    }

                    doc.Save(_path + "/photos.xml");
                }
            }
        }

        /// <summary>
        /// Lists the .jpg and .jpeg files directly in _path, builds a PhotoListItem with the photo
        /// URL, thumbnail URL and creation date for each, and asks GenerateThumbnail for a
        /// thumbnail only when _thumbs has no file of the same name.
        /// </summary>
        void GetPhotos()
        {
            FileSearch pFile = new FileSearch();
            pFile.Recursive = false;

            // Allowable Photo Extensions
            pFile.SearchExtensions.AddRange(new string[] { ".jpg", ".jpeg" });

            // With Recursive false the search covers only the shown folder, so photos in
            // subfolders appear only after navigating into them.
            FileInfo[] _fiFiles = pFile.Search(_path);

            // Get files in thumbs folder
            if (!Directory.Exists(_thumbsavepath))
                Directory.CreateDirectory(_thumbsavepath);

            FileInfo[] _fiThumb = pFile.Search(_thumbsavepath);

            foreach (FileInfo fiFile in _fiFiles)
            {
                bool bHasThumb = false;
                PhotoListItem item = new PhotoListItem();
                item.Name = fiFile.Name;

                if (!_islocalmachine)
                    item.Url = Request.ApplicationPath.TrimEnd('/') + _photopath + "/" + fiFile.Name;
                else
                    item.Url = _photopath + "/" + fiFile.Name;

                if (!_islocalmachine)
                    item.ThumbUrl = Request.ApplicationPath.TrimEnd('/') + _photopath + "/" + _thumbname + "/" + fiFile.Name;
                else
                    item.ThumbUrl = _photopath + "/" + _thumbname + "/" + fiFile.Name;

                // The yyyy-MM-dd form is shown under the thumbnail and keeps dates in order when
                // compared as text.
                item.Created = fiFile.CreationTime.ToString("yyyy-MM-dd");

                // Check if the thumb has been generated, if so , load it else generate it
                foreach (FileInfo thumb in _fiThumb)
                {
                    // A thumbnail counts as cached only if its file name matches exactly; the
                    // source file's dates are not compared.
                    if (thumb.Name == fiFile.Name)
                    {
                        bHasThumb = true;
                        break;
                    }
                }

                // Generate thumb
                if (!bHasThumb)
                    item.GenerateThumbnail(_path + "/" + fiFile.Name, _thumbsavepath + "/" + fiFile.Name, _maxsize);

                PhotoList.Add(item);
            }
        }

        /// <summary>
        /// Checks PhotoPath and turns it into a physical path and a URL path, then, when ?p= names
        /// a subfolder, reduces it to a plain relative path and moves into it. Failure sets _error
        /// with code 1 for a missing PhotoPath or code 2 for a missing folder.
        /// </summary>
        void GetFolderPaths()
        {
            if (_path == "")
            {
                _error = true;
                _errornumber = 1;
            }
            else
            {
                // If the final character = '/', then remove it
                if (_path.Substring(_path.Length - 1) == "/")
                {
                    _path = _path.Remove(_path.Length - 1);
                }

                // Get the final root URL portion (E.g. http://localhost/virtual_dir/root)
                string[] saUrl = Request.Path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

                string strTemp = "";
                for (int i = 0; i < saUrl.Length - 1; i++)
                {
                    strTemp += "/" + saUrl[i];
                }

                if (strTemp.StartsWith("//"))
                    strTemp = strTemp.Substring(1);

                _photopath = strTemp + _path;
                // Server.MapPath(".") resolves to the current page's physical directory, so the
                // gallery root lies under the page's own folder.
                _path = Server.MapPath(".") + _path;
                _thumbsavepath = _path + "/" + _thumbname;

                if (!Directory.Exists(_path))
                {
                    _error = true;
                    _errornumber = 2;
                }
                else
                {
                    // Check for a folder query string
                    if (Request.QueryString["p"] != null && Request.QueryString["p"] != "")
                    {
                        // First decode any unnecessary URL Encoding
                        string strFolder = HttpUtility.UrlDecode(Request.QueryString["p"]);

                        // 1. Get rid of any multiple backslashes/forwardslashes
                        // Take care of multiple '..' given
                        if (strFolder.Length > 1)
                        {
                            // The Substring(0, 2) check covers a value that starts with "..",
                            // which IndexOf > 0 misses.
                            if (strFolder.IndexOf("..") > 0 || strFolder.Substring(0, 2) == "..")
                            {
                                do
                                {
                                    // Removes each ".." pair one at a time, then FixUrlSlashes
                                    // collapses the gaps: "a/../b" becomes "a//b", then "a/b".
                                    strFolder = strFolder.Remove(strFolder.IndexOf(".."), 2);

                                    if (strFolder == "")
                                        break;

                                    if (strFolder.Length == 1)
                                        break;
                                }
                                while (strFolder.IndexOf("..") >= 0);
                            }
                        }

                        // Take care of multiple slashes
                        strFolder = FixUrlSlashes(strFolder);

                        // 2. Check for valid path
                        if (strFolder != "")
                        {
                            // Check for virtual directory                            
                            _photopath = _photopath + "/" + strFolder;
                            _currentpath = "/" + strFolder;
                            SetParentPath(_currentpath);

                            try
                            {
                                if (!Directory.Exists(_path + "/" + strFolder))
                                {
                                    _error = true;
                                    _errornumber = 2;
                                    return;
                                }
                            }
                            catch (Exception)
                            {
                                _error = true;
                                _errornumber = 2;
                                return;
                            }

                            // Only after the folder is found are the physical paths moved into the
                            // subfolder, so later steps read and write there.
                            _path = _path + "/" + strFolder;
                            _thumbsavepath = _path + "/" + _thumbname;
                            _isbasepath = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills FolderList with an optional back entry followed by each child folder that holds
        /// JPEGs, creating and caching a composite image for any folder that lacks one. Needs
        /// GetFolderPaths to have set _path, _currentpath and _prevpath.
        /// </summary>
        void GetFolders()
        {
            // Subdirectories
            DirectoryInfo diRoot = new DirectoryInfo(_path);

            // Fill in the Folder Name and UP URL
            if (!_isbasepath)
            {
                FolderListItem folder = new FolderListItem();
                folder.Name = "";
                // The back entry uses an embedded arrow image and links to the parent path; an
                // empty parent makes RenderFolderList link to the bare page.
                folder.ImageUrl = Page.ClientScript.GetWebResourceUrl(this.GetType(), "PhotoLibrary.Resources.back_arrow.gif");
                folder.Path = _prevpath;

                FolderList.Add(folder);
            }

            if (!Directory.Exists(_path + "/" + _foldername))
                Directory.CreateDirectory(_path + "/" + _foldername);

            // Get the folder photos...
            FileSearch fsPhotos = new FileSearch();
            fsPhotos.Recursive = false;
            fsPhotos.SearchExtensions.AddRange(new string[] { ".jpg", ".jpeg" });
            FileInfo[] _fiFolderPhotos = fsPhotos.Search(_path + "/" + _foldername);

            // Then we got the list of folders...
            // Loop thru list of folders
            DirectoryInfo[] priDir = diRoot.GetDirectories();
            foreach (DirectoryInfo di in priDir)
            {
                // If it matches the _foldername directory, continue
                if (di.Name == _thumbname || di.Name == _foldername)
                    continue;
                
                FileInfo[] _fiFiles = fsPhotos.Search(_path + "/" + di.Name);

                // Check to see if any image exist in the folder
                if (_fiFiles.Length > 0)
                {
                    bool bIsPresent = false;
                    FolderListItem folder = new FolderListItem();
                    folder.Name = di.Name;
                    // At the root _currentpath is empty, so this gives "/name"; FixUrlSlashes
                    // drops the leading slash when the link is followed.
                    folder.Path = _currentpath + "/" + di.Name;

                    // Check to see if a folderimage exists...
                    foreach (FileInfo fileF in _fiFolderPhotos)
                    {
                        // The cached image is looked up by folder name plus ".jpg", the same name
                        // CreateFolderImage saves to below.
                        if (di.Name + ".jpg" == fileF.Name)
                        {
                            bIsPresent = true;
                            break;
                        }
                    }

                    // Generate folder image if it isn't present!
                    if (!bIsPresent)
                        CreateFolderImage(false, _path + "/" + di.Name, _maxfoldersize, _path + "/" + _foldername + "/" + di.Name + ".jpg");

                    // Else simply load it for the final user...
                    if (!_islocalmachine)
                        folder.ImageUrl = Request.ApplicationPath.TrimEnd('/') + _photopath + "/" + _foldername + "/" + di.Name + ".jpg";
                    else
                        folder.ImageUrl = _photopath + "/" + _foldername + "/" + di.Name + ".jpg";

                    FolderList.Add(folder);
                }
            }
        }
         
        /// <summary>
        /// Splits on forward and back slashes, drops empty and "." segments, and joins the rest
        /// with "/": "\\a//./b/" gives "a/b". An input of only slashes or dots gives "".
        /// </summary>
        string FixUrlSlashes(string strPath)
        {
            string[] arrTemp = strPath.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            string strFinal = "";            

            for (int i = 0; i < arrTemp.Length; i++)
            {
                if (arrTemp[i] != ".")
                    strFinal += arrTemp[i] + "/";
            }

            if (strFinal == "")
            {
                return "";
            }
            else
            {
                // Remove last '/'
                if (strFinal.Substring(strFinal.Length - 1) == "/")
                {
                    strFinal = strFinal.Remove(strFinal.Length - 1);
                }

                return strFinal;
            }
        }

        /// <summary>
        /// Removes the last segment of a path: "/a/b" splits into "", "a" and "b" and gives "/a";
        /// "/a" gives "/" and then ""; "" gives "" at once.
        /// </summary>
        void SetParentPath(string strPath)
        {
            if (strPath == "")
            {
                _prevpath = "";
            }
            else
            {
                string[] arrPath = strPath.Split(new char[] { '/' });                
                string strPrevDir = "";

                for (int i = 0; i < arrPath.Length - 1; i++)
                {
                    strPrevDir += arrPath[i] + "/";
                }

                if (strPrevDir == "")
                {
                    _prevpath = "";
                }
                else
                {
                    if (strPrevDir.Substring(strPrevDir.Length - 1) == "/")
                    {
                        strPrevDir = strPrevDir.Remove(strPrevDir.Length - 1);
                    }

                    _prevpath = strPrevDir;
                }
            }
        }

        /// <summary>
        /// Writes a fixed HTML comment block ahead of the gallery markup on every render, error or
        /// not.
        /// </summary>
        void RenderCopyright(HtmlTextWriter output)
        {
            string strTemp = "\n<!--\n";
            strTemp += "******************************************************************************************************************************\n";
            strTemp += "\n";
            strTemp += "\tDrabeza Photo Gallery " + __Version + "\n";
            strTemp += "\tAuthor: Jane Doe and John Roe\n";
            strTemp += "\tWebsite: http://www.drabeza.example\n";
            strTemp += "\tDate: 4/11/07\n";
            strTemp += "\n";
            strTemp += "\tFor more information on this script, visit:\n";
            strTemp += "\thttp://www.drabeza.example\n";
            strTemp += "\n";
            strTemp += "\tThis script is a freeware and free to use for personal usage.\n";
            strTemp += "\n";
            strTemp += "\tThis script uses Lightbox v2.03 created by Alex Sample.";
            strTemp += "\n";
            strTemp += "******************************************************************************************************************************\n\n";
            strTemp += "******************************************************************************************************************************\n";
            strTemp += "\tLyteBox v2.02\n";
            strTemp += "\n";
            strTemp += "\t Author: Sam Writer\n";
            strTemp += "    Website: http://www.author2.example/\n";
            strTemp += "\t Date: November 13, 2006\n";
            strTemp += "\t License: Creative Commons Attribution 2.5 License (http://creativecommons.org/licenses/by/2.5/)\n";
            strTemp += "    Browsers: Tested successfully on WinXP with the following browsers (using no DOCTYPE, Strict DOCTYPE, and Transitional DOCTYPE):\n";
            strTemp += "\t\t\t\t* Firefox: 2.0, 1.5\n";
            strTemp += "  \t\t\t\t* Internet Explorer: 7.0, 6.0 SP2, 5.5 SP2\n";
            strTemp += "\t\t\t\t* Opera: 9.10\n";
            strTemp += "\n";
            strTemp += "     NOTE: LyteBox was written from the Lightbox class that Alex Sample (http://www.author3.example)\n";
            strTemp += "\t\t\t originally wrote. The purpose was to write a self-contained object that eliminates the dependency\n";
            strTemp += "\t\t\t of prototype.js, effects.js, and scriptaculous.js. Most of the core functionality and code was\n";
            strTemp += "\t\t\t left in tact, and several functions were added to mimic the effects provided by sciptaculous. These\n";
            strTemp += "\t\t\t newly added functions include: appear(), fade(), resizeW(), resizeH(), and toggleSelects(). Functions\n";
            strTemp += "\t\t\t that were not needed were removed, as were global variables. Additionally, support has been added for\n";
            strTemp += "\t\t\t iFrame environments without any code modifications needed by the end user (auto-detect).\n";
            strTemp += "\n";
            strTemp += "\t\t\t Other changes include:\n";
            strTemp += "\t\t\t\t- new close, next, and previous images\n";
            strTemp += "\t\t\t\t- prev/next images are always displayed (as opposed to mousing over a part of the DIV to see them)\n";
            strTemp += "\n";
            strTemp += "\t\t\t That being said, the original comments by Alex are below:\n";
            strTemp += "\n";
            strTemp += "\t\t\t\t* Lightbox v2.02\n";
            strTemp += "\t\t\t\t* by Alex Sample - http://www.author3.example\n";
            strTemp += "\t\t\t\t* 3/31/06\n";
            strTemp += "\n";
            strTemp += "\t\t\t\t* For more information on this script, visit: http://author3.example/projects/lightbox2/\n";
            strTemp += "\t\t\t\t* Licensed under the Creative Commons Attribution 2.5 License - http://creativecommons.org/licenses/by/2.5/\n";
            strTemp += "\n";
            strTemp += "\t\t\t\t* Credit also due to those who have helped, inspired, and made their code available to the public.\n";
            strTemp += "\t\t\t\t* Including: Pat One(contributor1.example), Pat Two(contributor2.example), Pat Three(contributor3.example), and others.\n";
            strTemp += "\n";
            strTemp += "******************************************************************************************************************************/\n";
            strTemp += "-->\n";

            output.Write(strTemp);
        }

        protected override void RenderContents(HtmlTextWriter output)
        {
            RenderCopyright(output);

            // The error branch replaces the whole table, so neither list nor the footer link is
            // written.
            if (_error)
            {
                switch (_errornumber)
                {
                    case 0:
                        output.Write(Test_Text);
                        
                        break;

                    case 1:
                        output.Write(Error_URLNotSupplied);
                        break;

                    case 2:
                        output.Write(Error_InvalidURL);
                        break;
                }
            }
            else
            {
                output.Write("<table class=\"table_site\">\n");
                output.Write("<tr valign=\"top\">");

                // An empty list gets no cell at all, so the remaining cell is the only one in the
                // row.
                if (_folderplacement == FolderListPlacement.LeftSide)
                {
                    if (FolderList.Count > 0)
                    {
                        output.Write("<td class=\"td_folders\">");
                        RenderFolderList(output);
                        output.Write("</td>");
                    }

                    if (PhotoList.Count > 0)
                    {
                        output.Write("<td class=\"td_photos\">");
                        RenderPhotoList(output);
                        output.Write("</td>");
                    }
                }
                else
                {
                    if (PhotoList.Count > 0)
                    {
                        output.Write("<td class=\"td_photos\">");
                        RenderPhotoList(output);
                        output.Write("</td>");
                    }

                    if (FolderList.Count > 0)
                    {
                        output.Write("<td class=\"td_folders\">");
                        RenderFolderList(output);
                        output.Write("</td>");
                    }
                }
                
                output.Write("</tr>");
                output.Write("<tr>");
                // The footer spans two columns to sit under both the folder and photo cells.
                output.Write("<td colspan=\"2\">");
                RenderCopyrightLink(output);
                output.Write("</td>");
                output.Write("</tr>");
                output.Write("</table>");
            }
        }

        /// <summary>
        /// Writes one row per folder with its image and name, linked to the current script. The
        /// folder's Path goes into the "p" query value that GetFolderPaths reads, and an empty Path
        /// links to the gallery root.
        /// </summary>
        void RenderFolderList(HtmlTextWriter output)
        {
            output.Write("<table class=\"table_folders\">");

            for (int i = 0; i < FolderList.Count; i++)
            {
                FolderListItem item = (FolderListItem)FolderList[i];

                output.Write("<tr>");
                output.Write("<td class=\"td_folder\">");

                if (item.Path == "")
                {
                    output.Write("<a href=\"" + Request.ServerVariables["SCRIPT_NAME"] + 
                                    "\"><img src=\"" + item.ImageUrl + "\"><br />" + item.Name + "</a><br />");
                }
                else
                {
                    output.Write("<a href=\"" + Request.ServerVariables["SCRIPT_NAME"] + "?p=" + item.Path +
                                    "\"><img src=\"" + item.ImageUrl + "\"><br />" + item.Name + "</a><br />");
                }

                output.Write("</td>");
                output.Write("</tr>");
            }

            output.Write("</table>");
        }

        /// <summary>
        /// Lays photos out as a series of left-aligned line tables within one outer cell.
        /// iPhotosInARow runs from 0 to _maxphotosinaline: index 0 opens a line, the last index
        /// closes it and opens the next outer row, and the last photo closes its line whatever its
        /// index.
        /// </summary>
        void RenderPhotoList(HtmlTextWriter output)
        {
            output.Write("<table class=\"table_photos\">");
            output.Write("<tr>");
            output.Write("<td>");

            int iCnt = 0, iPhotosInARow = 0;

            for (int i = 0; i < PhotoList.Count; i++)
            {
                PhotoListItem item = (PhotoListItem)PhotoList[i];
                iCnt++;

                // Resets the column after a full line; with _maxphotosinaline 3 the indexes run 0,
                // 1, 2, 3, then back to 0 for the fifth photo.
                if (iPhotosInARow > _maxphotosinaline)
                    iPhotosInARow = 0;
                    
                if (iPhotosInARow == 0)
                {
                    output.Write("<table class=\"table_photo_line\" align=\"left\">");
                    output.Write("<tr valign=\"top\">");
                }

                RenderPhoto(output, item);

                // Checked before the full-line case, so when the final photo also fills a line, no
                // empty outer row is opened after it.
                if (iCnt == PhotoList.Count)
                {
                    output.Write("</tr>");
                    output.Write("</table>");
                }
                else if (iPhotosInARow == _maxphotosinaline)
                {
                    output.Write("</tr>");
                    output.Write("</table><div class=\"table_photo_line_space\"></div>");

                    output.Write("</td>");
                    output.Write("</tr>");
                    output.Write("<tr>");
                    output.Write("<td>");
                }

                iPhotosInARow++;
            }

            output.Write("</td>");
            output.Write("</tr>");
            output.Write("</table>");
        }

        void RenderPhoto(HtmlTextWriter output, PhotoListItem mItem)
        {
            output.Write("<td class=\"td_photo\">");
            // rel="lytebox[photos]" puts every thumbnail in one set so the viewer can step between
            // them; Alt fills both the link title and the image alt.
            output.Write("<a rel=\"lytebox[photos]\" title=\"" + mItem.Alt + "\" href=\"" + mItem.Url + "\"><img src=\"" +
                mItem.ThumbUrl + "\" alt=\"" + mItem.Alt + "\" style='filter:alpha(opacity=70);-moz-opacity:0.3' onMouseover='high(this)' onMouseout='low(this)' /></a>" +
                "<br /><center><div class=\"photo_name\">" + mItem.Name + "</div></center>" +
                "<center><div class=\"photo_date\">" + mItem.Created + "</div></center>");
            output.Write("</td>");
        }

        // Backlink stuff....
        void RenderCopyrightLink(HtmlTextWriter output)
        {
            output.Write("<table border=\"0\" cellpadding=\"0\" cellspacing=\"0\" align=\"right\">");
            output.Write("<tr>");
            output.Write(__GenLink);
            output.Write("</tr>");
            output.Write("</table>");
        }

        /// <summary>
        /// Drawing settings for CreateFolderImage: the semi-transparent frame, how many photos are
        /// stacked, and the arrow drawn for a parent folder.
        /// </summary>
        private static readonly Color UpFolderBorderColor = Color.FromArgb(90, Color.Black);
        private static readonly float UpFolderBorderWidth = 2;
        private static readonly int UpFolderStackHeight = 3;
        private static readonly Color UpArrowColor = Color.FromArgb(200, Color.Beige);
        private static readonly float UpArrowWidth = 4;
        private static readonly float UpArrowSize = 0.125f;

        /// <summary>
        /// Draws up to three photos from the folder as tilted, framed copies stacked at the centre
        /// of a size by size bitmap, then saves it to savepath. Files matching default.jpg come
        /// first, and the free slots are filled with random .jpg picks that may repeat.
        /// </summary>
        private static void CreateFolderImage(bool isParentFolder, string folder, int size, string savepath)
        {
            Bitmap canvas = new Bitmap(size, size);
            Graphics g = Graphics.FromImage(canvas);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Random random = new Random();

            List<string> images = new List<string>();

            int i;
            string[] defaultImages = Directory.GetFiles(folder, "default.jpg");
            for (i = 0; i < Math.Min(UpFolderStackHeight, defaultImages.Length); i++)
                images.Insert(0, defaultImages[i]);

            if (i < UpFolderStackHeight)
            {
                string[] jpgImages = Directory.GetFiles(folder, "*.jpg");
                for (int j = 0; j < Math.Min(UpFolderStackHeight - i, jpgImages.Length); j++)
                    images.Insert(0, jpgImages[random.Next(jpgImages.Length)]);
            }

            int x = size / 2, y = size / 2;
            double rotationLimit = Math.PI * 0.1; //in radians, full range of rotation
            //maxWidth is maximum width of a rotated square that will still fit inside the final thumbnail.
            int maxWidth = (int)(size / (Math.Cos(rotationLimit) + Math.Sin(rotationLimit)));
            foreach (string image in images)
            {
                Bitmap original = new Bitmap(image);

                //resize the image, maintaining aspect ratio and guarenteeing it fits inside the final thumbnail
                int width = original.Width, height = original.Height;
                // Scales the longer side down to maxWidth and keeps the ratio with integer maths:
                // 800×600 with maxWidth 79 gives 79×59. Smaller photos keep their size.
                if (maxWidth > 0 && original.Width >= original.Height && original.Width > maxWidth)
                {
                    width = maxWidth;
                    height = maxWidth * original.Height / original.Width;
                }
                else if (maxWidth > 0 && original.Height > original.Width && original.Height > maxWidth)
                {
                    width = maxWidth * original.Width / original.Height;
                    height = maxWidth;
                }

                Pen pen = new Pen(new SolidBrush(UpFolderBorderColor), UpFolderBorderWidth);
                pen.LineJoin = LineJoin.Round; pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round;

                //rotation angle in radians. It is guarenteed to have a value between +/- half of rotationLimit
                double rotation = (0.5 - random.NextDouble()) * rotationLimit;
                float rotationSin = (float)Math.Sin(rotation), rotationCos = (float)Math.Cos(rotation);
                // Half-extents of the photo, and of the frame enlarged by the pen width, projected
                // on the rotated axes; they give the corners around the centre (x, y).
                float
                    picLengthRotationSin = (rotationSin * height) / 2,
                    picLengthRotationCos = (rotationCos * height) / 2,
                    picWidthRotationSin = (rotationSin * width) / 2,
                    picWidthRotationCos = (rotationCos * width) / 2,
                    picBorderLengthRotationSin = (rotationSin * (height + pen.Width)) / 2,
                    picBorderLengthRotationCos = (rotationCos * (height + pen.Width)) / 2,
                    picBorderWidthRotationSin = (rotationSin * (width + pen.Width)) / 2,
                    picBorderWidthRotationCos = (rotationCos * (width + pen.Width)) / 2;

                g.DrawPolygon(pen, new PointF[] {
                    new PointF(x - picBorderWidthRotationCos - picBorderLengthRotationSin, y + picBorderLengthRotationCos - picBorderWidthRotationSin),
                    new PointF(x - picBorderWidthRotationCos + picBorderLengthRotationSin, y - picBorderWidthRotationSin - picBorderLengthRotationCos),
                    new PointF(x + picBorderWidthRotationCos + picBorderLengthRotationSin, y + picBorderWidthRotationSin - picBorderLengthRotationCos),
                    new PointF(x + picBorderWidthRotationCos - picBorderLengthRotationSin, y + picBorderWidthRotationSin + picBorderLengthRotationCos) });

                // DrawImage takes the upper-left, upper-right and lower-left corners and draws the
                // photo into the rotated parallelogram they define.
                g.DrawImage(original, new PointF[] {
                    new PointF(x - picWidthRotationCos + picLengthRotationSin, y - picWidthRotationSin - picLengthRotationCos),
                    new PointF(x + picWidthRotationCos + picLengthRotationSin, y + picWidthRotationSin - picLengthRotationCos),
                    new PointF(x - picWidthRotationCos - picLengthRotationSin, y + picLengthRotationCos - picWidthRotationSin) });

                original.Dispose();
            }

            if (isParentFolder)
            {
                Pen pen = new Pen(new SolidBrush(UpArrowColor), UpArrowWidth);
                pen.LineJoin = LineJoin.Round; pen.StartCap = LineCap.Flat; pen.EndCap = LineCap.Round;

                g.DrawLines(pen, new PointF[] {
                    new PointF(x - (UpArrowSize * size), y + (UpArrowSize * size)),
                    new PointF(x + (UpArrowSize * size), y + (UpArrowSize * size)),
                    new PointF(x + (UpArrowSize * size), y - (UpArrowSize * size)),
                    new PointF(x + (UpArrowSize * size * 2 / 3), y - (UpArrowSize * size * 2 / 3)),
                    new PointF(x + (UpArrowSize * size), y - (UpArrowSize * size)),
                    new PointF(x + (UpArrowSize * size * 4 / 3), y - (UpArrowSize * size * 2 / 3)) });
            }

            // The Graphics object is released before saving so that every drawing call has reached
            // the bitmap.
            g.Dispose();
            canvas.Save(savepath);
        }
    }
}

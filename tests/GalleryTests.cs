/*
 * Checks the photo gallery pages by fetching them over HTTP and matching the returned HTML with
 * regular expressions. It also measures the generated images on disk. Every test in the class
 * shares one fixture instance, so the site folder and its photos persist from test to test.
 * Folders, photos or redrawn images that one test creates stay visible to later requests. The
 * helpers read photo captions from the markup, count literal text, and measure an image's longest
 * side.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace PhotoLibrary.Tests
{
    /// <summary>
    /// IClassFixture creates a single SiteFixture before the first test of this class, hands it to
    /// each test and disposes it after the last.
    /// </summary>
    public class GalleryTests : IClassFixture<SiteFixture>
    {
        private SiteFixture _site;

        public GalleryTests(SiteFixture site)
        {
            _site = site;
        }

        /// <summary>
        /// Opens a file relative to the photos folder and returns the larger dimension. The using
        /// block releases the file lock that Image.FromFile holds, so tests can redraw the same
        /// file afterwards.
        /// </summary>
        int LongestSide(string name)
        {
            using (Image image = Image.FromFile(Path.Combine(_site.Photos, name)))
                return Math.Max(image.Width, image.Height);
        }

        /// <summary>
        /// Captions come back in document order, which the ordering assertions depend on.
        /// </summary>
        static string[] Names(string html)
        {
            return Regex.Matches(html, "<div class=\"photo_name\">([^<]*)</div>").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }

        /// <summary>
        /// Escaping makes quotes and other characters match literally; overlapping occurrences are
        /// not counted.
        /// </summary>
        static int Count(string html, string text)
        {
            return Regex.Matches(html, Regex.Escape(text)).Count;
        }

        [Fact]
        public void GalleryShowsThumbnailsInOrderAndRows()
        {
            string html = _site.Get("Default.aspx");

            // Default.aspx is expected to list c, b, a, while Options.aspx with SortOrder
            // Ascending lists a, b, c.
            Assert.Equal(new[] { "c.jpeg", "b.jpg", "a.jpg" }, Names(html));
            Assert.Contains("<a rel=\"lytebox[photos]\" title=\"\" href=\"/photos/b.jpg\"><img src=\"/photos/_thumbs/b.jpg\"", html);
            Assert.Matches("<div class=\"photo_date\">\\d{4}-\\d{2}-\\d{2}</div>", html);
            // Both the 400x300 landscape and the 300x600 portrait photo must scale so that their
            // longest side is 150.
            Assert.Equal(150, LongestSide("_thumbs/a.jpg"));
            Assert.Equal(150, LongestSide("_thumbs/b.jpg"));
            // The trailing quote matches only the exact class name. Three photos fit one row by
            // default, while PhotosInARow 2 needs two rows.
            Assert.Equal(1, Count(html, "table_photo_line\""));

            html = _site.Get("Options.aspx");
            Assert.Equal(new[] { "a.jpg", "b.jpg", "c.jpeg" }, Names(html));
            Assert.Equal(2, Count(html, "table_photo_line\""));
        }

        [Fact]
        public void FoldersLinkTheirCollageAndLeadBackUp()
        {
            string html = _site.Get("Default.aspx");
            // The folder link passes its path in p and shows a collage from _folder, whose longest
            // side is expected to be 100.
            Assert.Contains("<a href=\"/Default.aspx?p=/Holiday\"><img src=\"/photos/_folder/Holiday.jpg\"><br />Holiday</a>", html);
            Assert.Equal(100, LongestSide("_folder/Holiday.jpg"));
            // By default folders come before photos in the markup; FolderPlacement RightSide on
            // Options.aspx reverses that.
            Assert.True(html.IndexOf("td_folders") < html.IndexOf("td_photos"));

            html = _site.Get("Options.aspx");
            Assert.True(html.IndexOf("td_photos") < html.IndexOf("td_folders"));

            // A parent reference, a doubled slash and a trailing slash must each resolve to the
            // same Holiday folder.
            foreach (string p in new[] { "/Holiday", "/../Holiday", "..//Holiday/" })
            {
                html = _site.Get("Default.aspx?p=" + Uri.EscapeDataString(p));
                Assert.Equal(new[] { "sun.jpg", "sea.jpg" }, Names(html));
                Assert.Contains("href=\"/photos/Holiday/sea.jpg\"", html);
                // Inside a subfolder, the back link to the bare page shows an embedded image with
                // an empty caption.
                Assert.Matches("<a href=\"/Default.aspx\"><img src=\"/WebResource.axd[^\"]*\"><br /></a>", html);
            }

            // An unknown folder produces an error message instead of a gallery.
            Assert.Contains("The supplied url is incorrect", _site.Get("Default.aspx?p=/Nowhere"));
        }

        [Fact]
        public void RefreshFolderMakesThumbnailsAndFolderImagesAnew()
        {
            // The first request ensures the thumbnail and collage exist before they are
            // overwritten with 10x10 images.
            _site.Get("Default.aspx");
            _site.DrawPhoto("_thumbs/a.jpg", 10, 10);
            _site.DrawPhoto("_folder/Holiday.jpg", 10, 10);

            // Made ones are reused until a refresh
            _site.Get("Default.aspx");
            Assert.Equal(10, LongestSide("_thumbs/a.jpg"));

            // With RefreshFolder both images are made again, so their sizes return to 150 and 100.
            _site.Get("Default.aspx?RefreshFolder=1");
            Assert.Equal(150, LongestSide("_thumbs/a.jpg"));
            Assert.Equal(100, LongestSide("_folder/Holiday.jpg"));
        }

        [Fact]
        public void GenerateXmlWritesAndCompletesPhotosXml()
        {
            string xml = Path.Combine(_site.Photos, "Xml", "photos.xml");
            _site.DrawPhoto("Xml/x1.jpg", 200, 200);
            // The ampersand checks that the id attribute is written XML-escaped as &amp;.
            _site.DrawPhoto("Xml/x&0.jpg", 200, 200);

            _site.Get("Default.aspx?p=/Xml&GenerateXml=1");
            Assert.Contains("<photo id=\"x1.jpg\" name=\"\" alt=\"\" />", File.ReadAllText(xml));
            Assert.Contains("<photo id=\"x&amp;0.jpg\" name=\"\" alt=\"\" />", File.ReadAllText(xml));

            // Names every existing entry and adds a new photo. The second run must keep the edited
            // entry and append only x2 with an empty name and alt.
            File.WriteAllText(xml, File.ReadAllText(xml).Replace("name=\"\"", "name=\"First\""));
            _site.DrawPhoto("Xml/x2.jpg", 200, 200);

            _site.Get("Default.aspx?p=/Xml&GenerateXml=1");
            string text = File.ReadAllText(xml);
            Assert.Contains("<photo id=\"x1.jpg\" name=\"First\" alt=\"\" />", text);
            Assert.Contains("<photo id=\"x2.jpg\" name=\"\" alt=\"\" />", text);
        }

        [Fact]
        public void PhotosXmlGivesNamesAndAltTexts()
        {
            _site.DrawPhoto("Named/n1.jpg", 200, 200);
            _site.DrawPhoto("Named/n2.jpg", 200, 200);
            // n2 has an empty name, so its caption is expected to fall back to the file name while
            // its alt text is still used.
            File.WriteAllText(Path.Combine(_site.Photos, "Named", "photos.xml"),
                "<album><photo id=\"n1.jpg\" name=\"Sunset\" alt=\"At the beach\" /><photo id=\"n2.jpg\" name=\"\" alt=\"Rocks\" /></album>");

            string html = _site.Get("Default.aspx?p=/Named");

            Assert.Equal(new[] { "Sunset", "n2.jpg" }, Names(html));
            // The alt text serves as both the lytebox link title and the thumbnail alt attribute.
            Assert.Contains("title=\"At the beach\" href=\"/photos/Named/n1.jpg\"><img src=\"/photos/Named/_thumbs/n1.jpg\" alt=\"At the beach\"", html);
            Assert.Contains("title=\"Rocks\"", html);
        }

        [Fact]
        public void DoTestsReportsTheSystemCheckInsteadOfTheGallery()
        {
            // DoTests makes the page report its folder and file create and delete steps and leave
            // out the table_site gallery layout.
            string html = _site.Get("Tests.aspx");

            foreach (string step in new[] { "Folder created successfully", "Folder successfully deleted", "File created successfully", "File successfully deleted" })
                Assert.Contains(step, html);
            Assert.DoesNotContain("table_site", html);
        }

        [Fact]
        public void MissingPhotoPathIsReported()
        {
            // NoPath.aspx has the PhotoPath attribute removed entirely.
            Assert.Contains("A url must be supplied to the program", _site.Get("NoPath.aspx"));
        }

        [Fact]
        public void WebResourcesAreServed()
        {
            // The root page supplies the lytebox resources and the subfolder page adds the
            // back-arrow image.
            string html = _site.Get("Default.aspx") + _site.Get("Default.aspx?p=/Holiday");
            // Attribute values encode & as &amp;, so it is decoded before each request. Distinct
            // counts each resource once, giving the eight registered in AssemblyInfo: six GIFs,
            // one stylesheet, one script.
            var types = Regex.Matches(html, "/WebResource\\.axd\\?[^\"')\\s]*").Cast<Match>()
                .Select(m => m.Value.Replace("&amp;", "&")).Distinct()
                .Select(url => _site.ContentType(_site.BaseUri, url)).ToList();

            Assert.Equal(8, types.Count);
            Assert.Equal(6, types.Count(t => t.StartsWith("image/gif")));
            Assert.Contains(types, t => t.StartsWith("text/css"));
            Assert.Contains(types, t => t.StartsWith("text/javascript"));
        }

        [Theory]
        [InlineData("Default.aspx")]
        [InlineData("Local.aspx")]
        public void EveryPhotoThumbnailAndFolderImageLoads(string page)
        {
            // Relative URLs, as IsLocal may produce on Local.aspx, are resolved against the page
            // the way a browser would.
            Uri pageUri = new Uri(_site.BaseUri, page);
            string html = _site.Get(page);
            // Only markup after table_site is scanned. Page links, embedded resources and absolute
            // external URLs are dropped, so every remaining href or src should be a JPEG photo,
            // thumbnail or collage.
            var urls = Regex.Matches(html.Substring(html.IndexOf("table_site")), "(?:href|src)=\"([^\"]*)\"").Cast<Match>()
                .Select(m => m.Groups[1].Value).Where(u => !u.Contains(".aspx") && !u.Contains("WebResource") && !u.StartsWith("http")).ToList();

            // Three photo links, three thumbnails and the Holiday collage make seven; folders
            // added by other tests sharing the fixture can add more.
            Assert.True(urls.Count >= 7);
            foreach (string url in urls)
                Assert.Equal("image/jpeg", _site.ContentType(pageUri, url));
        }
    }
}

/*
 * Builds a throwaway site in the temp directory from the example page plus variants with different
 * control attributes, and draws solid-colour JPEGs as photos. It then starts serve.sh on a free
 * loopback port and waits until the site answers. Tests request pages through Get and ContentType
 * against BaseUri and add or overwrite images with DrawPhoto. Dispose ends the server and deletes
 * the folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PhotoLibrary.Tests
{
    // A site folder of its own (the example page, page variants, drawn JPEGs),
    // served by the README's start script on a free loopback port.
    public class SiteFixture : IDisposable
    {
        /// <summary>
        /// The bash process running serve.sh; Dispose signals it by its id.
        /// </summary>
        private Process _server;

        public string Site { get; private set; }
        public string Photos { get; private set; }
        public Uri BaseUri { get; private set; }

        public SiteFixture()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output directory to the first folder holding serve.sh,
            // treated as the repository root.
            while (!File.Exists(Path.Combine(root, "serve.sh")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));

            // A fresh GUID keeps separate runs from sharing a folder.
            Site = Path.Combine(Path.GetTempPath(), "photolibrary-" + Guid.NewGuid().ToString("N"));
            Photos = Path.Combine(Site, "photos");
            Directory.CreateDirectory(Photos);

            string page = File.ReadAllText(Path.Combine(root, "example", "Default.aspx"));
            File.WriteAllText(Path.Combine(Site, "Default.aspx"), page);
            // Each variant swaps the example's exact PhotoPath attribute text for its own
            // attributes; NoPath swaps it for nothing.
            WritePage(page, "Options", "PhotoPath=\"/photos\" SortOrder=\"Ascending\" PhotosInARow=\"2\" FolderPlacement=\"RightSide\"");
            WritePage(page, "Local", "PhotoPath=\"/photos\" IsLocal=\"true\"");
            WritePage(page, "Tests", "PhotoPath=\"/photos\" DoTests=\"true\"");
            WritePage(page, "NoPath", "");

            // Landscape, portrait and a .jpeg extension exercise scaling in both directions and
            // both JPEG extensions.
            DrawPhoto("a.jpg", 400, 300);
            DrawPhoto("b.jpg", 300, 600);
            DrawPhoto("c.jpeg", 200, 100);
            DrawPhoto("Holiday/sea.jpg", 500, 300);
            DrawPhoto("Holiday/sun.jpg", 300, 300);

            // Port 0 lets the OS choose a free port, which is released at once so the server can
            // bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            BaseUri = new Uri("http://127.0.0.1:" + port + "/");

            _server = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(root, "serve.sh") + "\" " + port + " \"" + Site + "\"") { UseShellExecute = false });

            // The first request compiles the page
            for (int i = 0; ; i++)
            {
                try
                {
                    // DownloadString throws WebException while the server is not yet accepting
                    // requests, which drives the retries.
                    Get("NoPath.aspx");
                    break;
                }
                catch (WebException) when (i < 120)
                {
                    // The when filter stops catching once i reaches 120, so the 121st failure
                    // propagates after roughly two minutes.
                    Thread.Sleep(1000);
                }
            }
        }

        void WritePage(string page, string name, string attributes)
        {
            File.WriteAllText(Path.Combine(Site, name + ".aspx"), page.Replace("PhotoPath=\"/photos\"", attributes));
        }

        /// <summary>
        /// Creates any missing subfolders and overwrites an existing file, which tests use to
        /// replace generated thumbnails.
        /// </summary>
        public void DrawPhoto(string name, int width, int height)
        {
            string path = Path.Combine(Photos, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            using (Bitmap bitmap = new Bitmap(width, height))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                    g.Clear(Color.SteelBlue);

                bitmap.Save(path, ImageFormat.Jpeg);
            }
        }

        public string Get(string url)
        {
            using (WebClient client = new WebClient())
                return client.DownloadString(new Uri(BaseUri, url));
        }

        // Requests a url, as a browser resolves it against the page, and returns its content type
        public string ContentType(Uri page, string url)
        {
            using (WebClient client = new WebClient())
            {
                // The body is fetched only to read the response headers; an error status throws.
                client.DownloadData(new Uri(page, url));
                return client.ResponseHeaders["Content-Type"];
            }
        }

        public void Dispose()
        {
            // serve.sh stops nginx and fastcgi-mono-server4 when it is ended
            Process.Start("kill", _server.Id.ToString()).WaitForExit();
            // Waits up to 30 seconds for the script to finish before the folder is deleted.
            _server.WaitForExit(30000);
            Directory.Delete(Site, true);
        }
    }
}

/*
 * Splits a stream of URLs into sitemap XML files of at most MaxRows entries each, under the
 * web-root folder RelativePath, and writes an index that points at them. Construction maps the
 * folder and starts the index buffer. AddItem opens a file lazily and rolls over to a new one when
 * the current one is full. CloseSiteMap writes each file as .tmp and then swaps it in.
 * FinalizeSitemap closes the last file and publishes the index, and it must be called or no index
 * is written. MapPath and the index URLs need an active request.
 */
using System.Text;
using System.IO;
namespace EvriTia.Web {
    public class SitemapManager {
        public string FilePrefix { get; set; } = "sitemap";
        public string RelativePath { get; private set; } = "/sitemaps";
        public bool Indented { get; set; } = true;
        public int MaxRows { get; set; } = 40000;
        StringBuilder Output = new StringBuilder();
        StringBuilder OutputIndex = new StringBuilder();
        string sitemapFile;
        string sitemapFileIndex;
        
        string physicalPath;
        int SiteMapNumber;
        int RowIndex;
        bool sitemapOpened;
        public SitemapManager() {
            InitializeSitemap();
        }
        public SitemapManager(string relativePath) {
            RelativePath = relativePath;
            InitializeSitemap();
        }
        void InitializeSitemap() {
            physicalPath = HttpContextHelper.MapPath(RelativePath);
            // The temporary index name is fixed here from FilePrefix as it stands at construction.
            // The final index name is taken later, in FinalizeSitemap.
            sitemapFileIndex = physicalPath + "/" + FilePrefix + "_index.xml.tmp";
            File.Delete(sitemapFileIndex);
            OutputIndex.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n");
            OutputIndex.Append(" <sitemapindex xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\">\r\n");
            SiteMapNumber = 0;
        }
        public void AddItem(string url) {
            if (!sitemapOpened)
                OpenSitemap();
            // With MaxRows 40000 and 90000 URLs, this produces sitemap_0 and sitemap_1 with 40000
            // entries each and sitemap_2 with 10000.
            if (RowIndex >= MaxRows) {
                CloseSiteMap();
                OpenSitemap();
            }

            if (Indented) {
                Output.Append("  <url>\r\n");
                // SecurityElement.Escape replaces XML special characters such as & and < in the
                // URL.
                Output.Append("    <loc>" + System.Security.SecurityElement.Escape(url) + "</loc>\r\n");
                Output.Append("    <lastmod>" + System.DateTime.Today.ToString("yyyy-MM-dd") + "</lastmod>\r\n");
                Output.Append("    <changefreq>weekly</changefreq>\r\n");
                Output.Append("    <priority>1</priority>\r\n");
                Output.Append("  </url>\r\n");
            } else {
                Output.Append("<url>");
                Output.Append("<loc>" + System.Security.SecurityElement.Escape(url) + "</loc>");
                Output.Append("<lastmod>" + System.DateTime.Today.ToString("yyyy-MM-dd") + "</lastmod>");
                Output.Append("<changefreq>weekly</changefreq>");
                Output.Append("<priority>1</priority>");
                Output.Append("</url>\r\n");
            }
            RowIndex += 1;
        }
        public void OpenSitemap() {

            RowIndex = 0;
            sitemapFile = physicalPath + "/" + FilePrefix + "_" + SiteMapNumber.ToString() + ".xml.tmp";
            // The temp file is deleted first because CloseSiteMap appends to it.
            File.Delete(sitemapFile);
            Output.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n");
            Output.Append("<urlset xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\">\r\n");
            sitemapOpened = true;
        }
        public void CloseSiteMap() {
            string filesitemapName = physicalPath + "/" + FilePrefix + "_" + SiteMapNumber.ToString() + ".xml";

            Output.Append("</urlset>");
            File.AppendAllText(sitemapFile, Output.ToString());
            // The .xml name is only ever written by moving the complete .tmp file onto it, after
            // any previous file of that name is deleted.
            File.Delete(filesitemapName);
            File.Move(sitemapFile, filesitemapName);
            Output = new StringBuilder();

            OutputIndex.Append("   <sitemap>\r\n");
            // The index entry holds the absolute, lower-cased URL of the file and a UTC lastmod in
            // "s" format with an explicit +00:00 offset.
            OutputIndex.Append("      <loc>" + HttpContextHelper.GetAbsoluteUrlFromRelative(HttpContextHelper.UrlHelper.Content(RelativePath + "/" + Path.GetFileName(filesitemapName))).ToLower() + "</loc>\r\n");
            OutputIndex.Append("      <lastmod>" + System.DateTime.UtcNow.ToString("s") + "+00:00</lastmod>\r\n");
            OutputIndex.Append("   </sitemap>\r\n");

            sitemapOpened = false;
            SiteMapNumber += 1;
        }
        public void FinalizeSitemap() {
            if (sitemapOpened)
                CloseSiteMap();
            OutputIndex.Append(" </sitemapindex>\r\n");
            File.AppendAllText(sitemapFileIndex, OutputIndex.ToString());
            string indexFileName = physicalPath + "/" + FilePrefix + "_index.xml";
            File.Delete(indexFileName);
            File.Move(sitemapFileIndex, indexFileName);
        }
    }
}

using System.Web.UI;

// Web resources served by WebResource.axd
[assembly: WebResource("PhotoLibrary.Resources.lytebox.css", "text/css")]
[assembly: WebResource("PhotoLibrary.Resources.lytebox.js", "text/javascript")]
[assembly: WebResource("PhotoLibrary.Resources.blank.gif", "image/gif")]
[assembly: WebResource("PhotoLibrary.Resources.prev.gif", "image/gif")]
[assembly: WebResource("PhotoLibrary.Resources.next.gif", "image/gif")]
[assembly: WebResource("PhotoLibrary.Resources.loading.gif", "image/gif")]
[assembly: WebResource("PhotoLibrary.Resources.close.gif", "image/gif")]
[assembly: WebResource("PhotoLibrary.Resources.back_arrow.gif", "image/gif")]

using System.Web;
using Communication.Server.HTTP;
using DORLERIA;
using DORLERIA.Web.DAV;

namespace Communication.Server.DAV.Actions
{
    /// <summary>
    /// GET of a workspace file: its bytes with its content type; a folder or a missing path is not
    /// found.
    /// </summary>
    public class DAV_GET
    {
        private readonly DAVContext _context;

        public DAV_GET(DAVContext context)
        {
            _context = context;
        }

        protected HTTPContext HC => _context.HC;

        protected HttpRequestBase Request => HC.Request;

        /// <summary>
        /// Returns the status it answered with.
        /// </summary>
        public virtual async Task<int> BeginExecute()
        {
            string[] path = PathBuilder.Parse(Request.Path).ToArray();
            HttpResponseBase response = HC.Response;
            if (!(_context.FileSystem.GetSingle(path, false) is IAONDAVObject item) || !item.IsExisting || item.IsCollection)
            {
                response.StatusCode = 404;
                response.ContentType = "text/plain; charset=utf-8";
                response.OutputStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes("E5302-06: " + Request.Path + " was not found."));
                return response.StatusCode;
            }
            response.StatusCode = 200;
            response.ContentType = item.ContentType ?? "application/octet-stream";
            using (Stream content = _context.Collections.OpenRead(path))
            {
                await content.CopyToAsync(response.OutputStream);
            }
            return response.StatusCode;
        }
    }
}

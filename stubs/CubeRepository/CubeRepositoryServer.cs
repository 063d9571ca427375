// Stand-in for the CUBE4365 repository service (an outside server that can't be had here): the
// DORLERIA repositories and the MIBEVIA consensus store. It keeps everything in memory and speaks
// what CUBE4265.Network.CubeHttpClient sends: POST /status, /attach, /query and /manifest with a
// JSON body, the user in the X-Cube-User header. Billing (the voucher-* manifests) answers
// unpaid: a voucher is paid only when a test's own in-process call AddPaidVoucher sets one.

using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CubeRepository
{
    /// <summary>
    /// A repository on one URL: anchors with their attachments, each user's figures, the group
    /// members registered and the paid vouchers.
    /// </summary>
    public class CubeRepositoryServer : IDisposable
    {
        private const int PageSize = 20;

        private const string VoucherControlContentType = "cube/voucher-control";

        private const string GroupMembershipContentType = "cfs/gmc-4537-09";

        private class Attachment
        {
            public DateTime UpdateTime;

            public string ContentType;

            public string Index;

            public string Content;

            public string ContentKey;

            public long Length;

            public List<string> Readers;

            public List<JToken> Signatures;

            public string Attacher;
        }

        private class Account
        {
            public long AssertedQuota;

            public long ActiveQuota;

            public long BSPurchased;

            public long BSUsed;
        }

        private class Voucher
        {
            public long ID;

            public long Capacity;

            public long Quota;
        }

        private readonly HttpListener _listener = new HttpListener();

        private readonly object _lock = new object();

        private readonly Dictionary<string, List<Attachment>> _anchors = new Dictionary<string, List<Attachment>>();

        private readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>();

        private readonly HashSet<string> _members = new HashSet<string>();

        private readonly HashSet<string> _users = new HashSet<string>();

        private readonly Dictionary<string, Voucher> _vouchers = new Dictionary<string, Voucher>();

        private readonly string _session = Guid.NewGuid().ToString("N");

        private DateTime _lasttime;

        public CubeRepositoryServer(string url, string name, string owner)
        {
            Url = url.EndsWith("/") ? url : url + "/";
            Name = name;
            Owner = owner;
            _listener.Prefixes.Add(Url);
        }

        public string Url { get; }

        public string Name { get; }

        public string Owner { get; }

        public override string ToString()
        {
            return GetType().Name + " " + Url;
        }

        public CubeRepositoryServer Start()
        {
            _listener.Start();
            Task.Run(Listen);
            return this;
        }

        public void Stop()
        {
            if (_listener.IsListening)
            {
                _listener.Stop();
            }
        }

        public void Dispose()
        {
            Stop();
            _listener.Close();
        }

        /// <summary>
        /// Marks a voucher code as paid, good for the capacity (bytes) and quota given; only a
        /// test's own call does this.
        /// </summary>
        public void AddPaidVoucher(string code, long capacity, long quota)
        {
            lock (_lock)
            {
                _vouchers[code] = new Voucher { ID = _vouchers.Count + 1, Capacity = capacity, Quota = quota };
            }
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            int status = 200;
            JObject reply;
            try
            {
                string text = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                JObject body = string.IsNullOrWhiteSpace(text) ? new JObject()
                    : JsonConvert.DeserializeObject<JObject>(text, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
                string user = context.Request.Headers["X-Cube-User"];
                lock (_lock)
                {
                    if (user != null)
                    {
                        _users.Add(user);
                    }
                    switch (context.Request.Url.AbsolutePath.TrimEnd('/'))
                    {
                        case "/status":
                            reply = GetStatus(user);
                            break;
                        case "/attach":
                            reply = Attach(user, body);
                            break;
                        case "/query":
                            reply = Query(user, body);
                            break;
                        case "/manifest":
                            reply = Manifest(user, body);
                            break;
                        default:
                            throw new RequestException(404, "E5314-02: no such repository call " + context.Request.Url.AbsolutePath + ".");
                    }
                }
            }
            catch (RequestException x)
            {
                status = x.Status;
                reply = new JObject { ["Error"] = x.Message };
            }
            catch (Exception x)
            {
                status = 400;
                reply = new JObject { ["Error"] = "E5314-03: request not understood: " + x.Message };
            }
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The caller went away.
            }
        }

        private class RequestException : Exception
        {
            public RequestException(int status, string message) : base(message)
            {
                Status = status;
            }

            public int Status { get; }
        }

        private Account GetAccount(string user)
        {
            if (!_accounts.TryGetValue(user, out Account account))
            {
                _accounts[user] = account = new Account();
            }
            return account;
        }

        private static string CommonName(string user)
        {
            return user?.Split('/')[0];
        }

        private bool IsOwner(string user)
        {
            return user != null && Owner != null && (user == Owner || CommonName(user) == Owner);
        }

        private JObject GetStatus(string user)
        {
            Account account = user == null ? new Account() : GetAccount(user);
            return new JObject
            {
                ["DisplayName"] = Name,
                ["Description"] = "Repository " + Name + " (stand-in)",
                ["HomePageURI"] = Url,
                ["SessionIdentifier"] = _session,
                ["StorageKey"] = SHA256.HashData(Encoding.UTF8.GetBytes(Url)),
                ["Implementation"] = "CubeRepository stand-in",
                ["Owner"] = Owner,
                ["UserName"] = user,
                ["GeneralAccess"] = IsOwner(user) ? "Owner" : user != null ? "Write" : "Read",
                ["AssertedQuota"] = account.AssertedQuota,
                ["ActiveQuota"] = account.ActiveQuota,
                ["BSPurchased"] = account.BSPurchased,
                ["BSUsed"] = account.BSUsed,
                ["Services"] = new JArray("cube/home-5028", "cube/catalog")
            };
        }

        /// <summary>
        /// Attach appends under the anchor; Detach takes away the caller's attachments with the
        /// content key. A caller with no name may do neither.
        /// </summary>
        private JObject Attach(string user, JObject body)
        {
            if (user == null)
            {
                throw new RequestException(403, "E5314-04: an anonymous caller may not attach.");
            }
            string anchor = Required(body, "AnchorKey");
            if (!_anchors.TryGetValue(anchor, out List<Attachment> list))
            {
                _anchors[anchor] = list = new List<Attachment>();
            }
            Account account = GetAccount(user);
            JArray results = new JArray();
            foreach (JObject item in (JArray)body["Attachments"] ?? new JArray())
            {
                string contentkey = (string)item["ContentKey"];
                if (IsDetach(item["ActionCode"]))
                {
                    foreach (Attachment gone in list.Where(a => a.Attacher == user && a.ContentKey == contentkey).ToList())
                    {
                        list.Remove(gone);
                        account.BSUsed -= gone.Length;
                        account.ActiveQuota--;
                    }
                    continue;
                }
                string content = (string)item["Content"];
                byte[] bytes = content == null ? new byte[0] : Convert.FromBase64String(content);
                Attachment attachment = new Attachment
                {
                    UpdateTime = NextTime(),
                    ContentType = (string)item["ContentType"],
                    Index = (string)item["Index"],
                    Content = content,
                    ContentKey = contentkey ?? Convert.ToBase64String(SHA256.HashData(bytes)),
                    Length = bytes.Length,
                    Readers = (item["AccessControl"]?["Entries"] as JArray ?? new JArray()).Select(e => (string)e["Principal"]).Where(p => p != null).ToList(),
                    Signatures = item["Signature"] is JObject signature ? new List<JToken> { signature } : new List<JToken>(),
                    Attacher = user
                };
                list.Add(attachment);
                account.BSUsed += attachment.Length;
                account.ActiveQuota++;
                results.Add(ToResult(attachment, true));
            }
            return new JObject { ["Results"] = results };
        }

        private static bool IsDetach(JToken action)
        {
            return action != null && (action.Type == JTokenType.Integer ? (int)action == 1 : (string)action == "Detach");
        }

        /// <summary>
        /// Times only rise, so each attachment has its own and paging by Before loses none.
        /// </summary>
        private DateTime NextTime()
        {
            DateTime now = DateTime.UtcNow;
            _lasttime = now > _lasttime ? now : _lasttime.AddTicks(1);
            return _lasttime;
        }

        /// <summary>
        /// What the caller may read under the anchor, of the content type and index asked for and
        /// before Before when set; the newest first, a page at a time.
        /// </summary>
        private JObject Query(string user, JObject body)
        {
            string anchor = Required(body, "AnchorKey");
            bool wantcontent = (bool?)body["WantContent"] ?? false;
            JToken parameters = body["Parameters"] ?? new JObject();
            string contenttype = (string)parameters["ContentType"];
            string index = (string)parameters["ContentIndex"];
            string before = (string)parameters["Before"];
            DateTime limit = before == null ? DateTime.MinValue
                : DateTime.Parse(before, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
            IEnumerable<Attachment> found = _anchors.TryGetValue(anchor, out List<Attachment> list) ? list : Enumerable.Empty<Attachment>();
            JArray page = new JArray(found
                .Where(a => CanRead(user, a))
                .Where(a => contenttype == null || a.ContentType == contenttype)
                .Where(a => index == null || a.Index == index)
                .Where(a => limit == DateTime.MinValue || a.UpdateTime < limit)
                .OrderByDescending(a => a.UpdateTime)
                .Take(PageSize)
                .Select(a => ToResult(a, wantcontent)));
            return new JObject { ["Attachments"] = page };
        }

        /// <summary>
        /// No reader listed: anyone. Else the attacher, a listed user, or, for a listed principal
        /// that is no user (a group), a registered group member.
        /// </summary>
        private bool CanRead(string user, Attachment attachment)
        {
            if (attachment.Readers.Count == 0 || user == attachment.Attacher)
            {
                return true;
            }
            if (user == null)
            {
                return false;
            }
            return attachment.Readers.Any(r => r == user || r == CommonName(user)
                || (_members.Contains(user) && !_users.Contains(r) && !_users.Any(u => CommonName(u) == r)));
        }

        private static JObject ToResult(Attachment attachment, bool wantcontent)
        {
            JObject result = new JObject
            {
                ["UpdateTime"] = attachment.UpdateTime.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                ["ContentType"] = attachment.ContentType,
                ["ContentKey"] = attachment.ContentKey,
                ["Signatures"] = new JArray(attachment.Signatures)
            };
            if (wantcontent && attachment.Content != null)
            {
                result["Content"] = attachment.Content;
            }
            return result;
        }

        private JObject Manifest(string user, JObject body)
        {
            string action = (string)body["Action"];
            string contenttype = (string)body["ContentType"];
            if (action == "register" && contenttype == GroupMembershipContentType)
            {
                if (user == null)
                {
                    throw new RequestException(403, "E5314-05: an anonymous caller may not register.");
                }
                _members.Add(user);
                return new JObject();
            }
            if (action != null && action.StartsWith("voucher-") && contenttype == VoucherControlContentType)
            {
                JObject control = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(Required(body, "Content"))));
                return new JObject { ["Content"] = Encoding.UTF8.GetBytes(ControlVoucher(user, action, control).ToString(Formatting.None)) };
            }
            throw new RequestException(400, "E5314-06: manifest " + action + " of type " + contenttype + " was not supported.");
        }

        /// <summary>
        /// Billing: a code no test has paid answers "voucher unpaid". A push buys for the caller,
        /// a setup (the owner's) for ActorUserName, up to what was asked and what the voucher has
        /// left; an inquiry tells what is left.
        /// </summary>
        private JObject ControlVoucher(string user, string action, JObject control)
        {
            string code = (string)control["VoucherCode"];
            if (string.IsNullOrEmpty(code))
            {
                throw new RequestException(400, "E5314-07: voucher code required.");
            }
            string actor = (string)control["ActorUserName"];
            if (!_vouchers.TryGetValue(code, out Voucher voucher))
            {
                return new JObject { ["ActorUserName"] = actor, ["VoucherCode"] = code, ["ErrorMessage"] = "voucher unpaid" };
            }
            long capacity = 0;
            long quota = 0;
            switch (action)
            {
                case "voucher-inquiry":
                    break;
                case "voucher-push":
                case "voucher-setup":
                    string buyer = action == "voucher-push" ? user : IsOwner(user) ? actor : null;
                    if (buyer == null)
                    {
                        throw new RequestException(403, "E5314-08: " + action + " is not allowed to " + (user ?? "an anonymous caller") + ".");
                    }
                    capacity = Math.Min(Math.Max(0, (long?)control["CapacityRequested"] ?? 0), voucher.Capacity);
                    quota = Math.Min(Math.Max(0, (long?)control["QuotaRequested"] ?? 0), voucher.Quota);
                    voucher.Capacity -= capacity;
                    voucher.Quota -= quota;
                    Account account = GetAccount(buyer);
                    account.BSPurchased += capacity;
                    account.AssertedQuota += quota;
                    actor = buyer;
                    break;
                default:
                    throw new RequestException(400, "E5314-09: voucher action " + action + " was not supported.");
            }
            return new JObject
            {
                ["ActorUserName"] = actor,
                ["VoucherCode"] = code,
                ["CapacityLimit"] = voucher.Capacity,
                ["QuotaLimit"] = voucher.Quota,
                ["CapacityPurchased"] = capacity,
                ["QuotaPurchased"] = quota,
                ["VoucherID"] = voucher.ID
            };
        }

        private static string Required(JObject body, string name)
        {
            return (string)body[name] ?? throw new RequestException(400, "E5314-10: " + name + " required.");
        }
    }
}

/*
 * Defines a small set of HTTP types in the System.Web namespace: an abstract context that exposes
 * server, request and response, a cookie record, and a cookie collection keyed by name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace System.Web {
  public abstract class HttpServerUtilityBase {
  }

  public abstract class HttpClientCertificate {
  }

  public abstract class HttpContextBase {
    public abstract HttpServerUtilityBase Server { get; }
    public abstract HttpRequestBase Request { get; }
    public abstract HttpResponseBase Response { get; }
  }

  public class HttpCookie {
    /// <summary>
    /// Declared non-null, yet it stays null after the parameterless constructor until it is set.
    /// </summary>
    public string Name { get; set; } = default!;

    public string? Value { get; set; }

    public string? Path { get; set; }

    public bool HttpOnly { get; set; }

    /// <summary>
    /// Defaults to DateTime.MinValue.
    /// </summary>
    public DateTime Expires { get; set; }

    public bool Secure { get; set; }

    public HttpCookie() {
    }

    public HttpCookie(string name) {
      Name = name;
    }

    public HttpCookie(string name, string value) {
      Name = name;
      Value = value;
    }
  }

  public class HttpCookieCollection {
    /// <summary>
    /// Keyed by cookie name with the default case-sensitive string comparer.
    /// </summary>
    private readonly Dictionary<string, HttpCookie> _content;

    public IEnumerable<string> Keys => _content.Keys;

    public int Count => _content.Count;

    /// <summary>
    /// Returns null for an unknown name, where Get throws.
    /// </summary>
    public HttpCookie? this[string name] {
      get {
        _content.TryGetValue(name, out HttpCookie? cookie);
        return cookie;
      }
    }

    public HttpCookieCollection() {
      _content = new Dictionary<string, HttpCookie>();
    }

    /// <summary>
    /// Replaces any cookie of the same name, whereas Add throws ArgumentException for a duplicate.
    /// </summary>
    public void Set(HttpCookie cookie) {
      _content[cookie.Name] = cookie;
    }

    public HttpCookie Get(string name) {
      return _content[name];
    }

    public void Add(HttpCookie cookie) {
      _content.Add(cookie.Name, cookie);
    }
  }
}

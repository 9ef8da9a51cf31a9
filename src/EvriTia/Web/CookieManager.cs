/*
 * Reads, writes and deletes cookies on the request held by HttpContextHelper.Current. Outside a
 * request, each call returns null or does nothing.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Http;
namespace EvriTia.Web {
    public class CookieManager {
        public static string GetCookie(string key) {
           return HttpContextHelper.Current?.Request?.Cookies[key];
        }
        public static void Set(string key,string value,int? expireTime) {
            var option = new CookieOptions();
            // expireTime is counted in minutes from the server's local time. With null, the cookie
            // gets no Expires value and lasts for the browser session.
            if (expireTime.HasValue) {
                option.Expires = DateTime.Now.AddMinutes(expireTime.Value);
            } else {
                if (expireTime == 0)
                    option.Expires = DateTime.Now.AddMilliseconds(10);
                else
                    option.Expires = null;

            }
            HttpContextHelper.Current?.Response?.Cookies?.Append(key, value, option);
        }
        public static void Remove(string key) {
            HttpContextHelper.Current?.Response?.Cookies.Delete(key);
        }
    }
}

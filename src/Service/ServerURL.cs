/*
 * Holds the address that HttpService posts access-log records to.
 */
using System;

namespace ScreenCast.Service
{
    class ServerURL
    {
        private static String HostURL = "http://api.service.example";
        public static String LogURL = HostURL + "/service/product/accesslog";
    }
}

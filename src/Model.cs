/*
 * Data shapes for the device registration exchange: a machine snapshot carrying named hardware
 * keys, and the service reply.
 */
using System;
using System.Collections.Generic;

namespace WelvoBex
{
    public class Model
    {
        public class SystemInfoModel
        {
            public string MachineName { get; set; }
            public DateTime RequestDate { get; set; }
            /// <summary>
            /// Holds entries such as MAC1 or ProcessorId1, plus a device_type entry that is added
            /// before posting.
            /// </summary>
            public List<Keys> AuthKeys { get; set; }
            public string cmp_code { get; set; }
            public decimal client_code { get; set; }
        }
        public class Keys
        {
            public string Name { get; set; }
            public string Key { get; set; }
        }
        public class Response
        {
            public bool status { get; set; }
            public string key { get; set; }

            public string authCookie { get; set; }
            public string url { get; set; }
        }
    }
}

/*
 * Holds the fields of an HTTP Digest authentication challenge as plain settable strings, with no
 * parsing or checks.
 */
using System;

namespace PCLMellavan.NVT
{
    public class DigestAuthenticationHeader
    {
        public String realm { get; set; }
        public String domain { get; set; }
        public String nonce { get; set; }
        public String opaque { get; set; }
        public String stale { get; set; }
        public String algorithm { get; set; }
        public String qop { get; set; }
    }
}

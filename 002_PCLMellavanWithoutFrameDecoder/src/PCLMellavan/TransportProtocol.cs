namespace PCLMellavan
{
    /// <summary>
    /// How the RTP data of a stream is carried
    /// UDP: RTP over UDP port pairs
    /// TCP_INTERLEAVED: '$'-framed RTP inside the RTSP connection, RFC 2326 10.12
    /// HTTPPOST: RTSP tunnelled over an HTTP GET/POST pair
    /// </summary>
    public enum TransportProtocol
    {
        /// <summary>
        /// Underlying values follow declaration order: UDP 0, TCP_INTERLEAVED 1, HTTPPOST 2.
        /// </summary>
        UDP,
        TCP_INTERLEAVED,
        HTTPPOST
    }
}

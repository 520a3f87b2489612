namespace PCLMellavan
{
    /// <summary>
    /// Adds only the IDR flag, which stays false unless set.
    /// </summary>
    public class SliceDataVideo : SliceData
    {
        public bool bIDR = false;  // IDR is I-frame for H264

    }
}

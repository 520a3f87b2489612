namespace PCLMellavan
{
    /// <summary>
    /// Create a bool type reference type
    /// 
    /// </summary>
    public class boolClass
    {
        /// <summary>
        /// Being a class, holders of one instance all see each change to bValue.
        /// </summary>
        public bool bValue { get; set; }

        public boolClass(bool bInit)
        {
            this.bValue = bInit;
        }
    }
}

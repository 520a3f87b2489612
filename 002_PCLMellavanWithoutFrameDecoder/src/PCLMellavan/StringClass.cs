/*
 * Wraps a string in a reference type that strings convert to implicitly; ToString returns the
 * wrapped value.
 */
namespace PCLMellavan
{
    public class StringClass
    {
        public string value { get; set; }
        public static implicit operator StringClass(string s)
        {
            return new StringClass { value = s };
        }

        public override string ToString()
        {
            return (value);
        }

    }
}

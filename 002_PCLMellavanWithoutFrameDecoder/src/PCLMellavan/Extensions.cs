using System;
using System.Collections.Generic;

namespace PCLMellavan
{
    public static partial class Extensions
    {
        /// <summary>
        /// Check if an array is the begining part of an another array
        /// Reference: http://stackoverflow.com/questions/4256490/check-if-a-component-of-a-byte-has-the-specified-content
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="aSelf"></param>
        /// <param name="aTarget"></param>
        /// <returns>The start index, which will never be 0</returns>
        public static int IndexOf<T>(this T[] aSelf, T[] aTarget)
        {
            // The search starts at index 0 and returns -1 when there is no match.
            return (IndexOf<T>(aSelf, aTarget, 0u));
        }

        /// <summary>
        /// The index of the first occurrence of aTarget in listSelf (an array or a list) at or after uiStartIndex, -1 if there is none
        /// </summary>
        public static int IndexOf<T>(this IList<T> listSelf, T[] aTarget, uint uiStartIndex)
        {
            EqualityComparer<T> comparer = EqualityComparer<T>.Default;
            // When aTarget is longer than the rest of the list, the loop never runs and the result
            // is -1. An empty aTarget matches at uiStartIndex.
            for (int i = (int)uiStartIndex; i <= listSelf.Count - aTarget.Length; i++)
            {
                int j = 0;
                while (j < aTarget.Length && comparer.Equals(listSelf[i + j], aTarget[j]))
                {
                    j++;
                }
                if (j == aTarget.Length)
                {
                    return (i);
                }
            }
            return (-1);
        }

        /// <summary>
        /// Trim off the last part of the URI. Example: for an URI string of ws://abc.com:86/watch/1is the domain name, this function will return ws://abc.com:86/
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        public static string GetLeftPart(this Uri uri)
        {
            // The instance method Uri.GetLeftPart takes precedence over this extension, so this is
            // not recursion. It keeps the scheme, host and port and drops the path.
            return (uri.GetLeftPart(UriPartial.Authority));
        }

        /// <summary>
        /// True when the string is an integer number
        /// </summary>
        public static bool IsInt(this string s)
        {
            int i;
            // Parsing follows int.TryParse with the current culture. Values outside the Int32
            // range give false.
            return (int.TryParse(s, out i));
        }

        /// <summary>
        /// The integer number in the string, 0 when it is none
        /// </summary>
        public static int ToInt(this string s)
        {
            int i;
            // i is 0 after a failed parse, so "0" and "abc" both give 0.
            int.TryParse(s, out i);
            return (i);
        }
    }
}

/*
 * Plain data holder for a tag's name, attribute map and trailing-slash flag; the constructor
 * leaves all three unset.
 */
using System.Collections.Generic;

namespace HtmlParser
{
    public class HtmlTag
    {
        public HtmlTag()
        {
        }

        public string Name { get; set; }
        public Dictionary<string, string> Attributes { get; set; }
        public bool TrailingSlash { get; set; }
    }
}

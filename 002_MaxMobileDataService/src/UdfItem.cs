/*
 * Holds a code id with its display text, sorts by the display text through IComparable, and
 * serializes as a two-element JSON array of id, then display.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace MaxMobileDataService
{
    public class UdfItem : IComparable
    {
        public String CodeId;
        public String Display;

        public UdfItem(String id, String disp)
        {
            CodeId = id;
            Display = disp;
        }

        public int CompareTo(object o)
        {
            // Throws if o is not a UdfItem.
            UdfItem b = (UdfItem)o;
            
            return Display.CompareTo(b.Display);
        }

        public JsonNode ToJson()
        {
            List<JsonNode> list = new List<JsonNode>();
            list.Add(new JsonNode(CodeId));
            list.Add(new JsonNode(Display));

            return new JsonNode(list);
        }
    }
}

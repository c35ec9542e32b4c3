/*
 * Renders the opening tr tag of a table row with an optional style, and adds nothing to plain-text
 * output.
 */
using System;

namespace RentaVik.DocumentGenerator
{
	public class DocTableRowOpen : DocElement
	{
		private String rowStyle;

		/// <summary>
		/// Without a style, the row style is the empty string rather than null.
		/// </summary>
		public DocTableRowOpen()
		{
			Init("");
		}
		public DocTableRowOpen(String rStyle)
		{
			Init(rStyle);
		}
		private void Init(String rStyle)
		{
			rowStyle = rStyle;
		}
		public override String ToHtml()
		{
			return "" + HtmlTag("tr", rowStyle);
		}

		public override String ToText()
		{
			return "";
		}


	}
}

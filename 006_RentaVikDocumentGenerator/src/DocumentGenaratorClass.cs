/*
 * Builds a report as an ordered list of elements and renders that list either as HTML or as plain
 * text. Each DocElement subclass supplies both renderings, and DocGenerator concatenates one or
 * the other in the order the elements were added. Tables and paragraphs are made from separate
 * start, row or cell, row-close and end elements, so the caller must add them in a matching order;
 * nothing checks the nesting. In text output all styling is dropped, and cells are padded with
 * spaces to column widths. Titles, cells and raw text go into the HTML exactly as passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RentaVik.DocumentGenerator
{
    public abstract class DocElement
    {
        public abstract String ToText();
        public abstract String ToHtml();
        
        /// <summary>
        /// Builds a bare tag from the given name. A closing tag comes from a name starting with
        /// "/", so HtmlTag("/td") gives "&lt;/td&gt;".
        /// </summary>
        public String HtmlTag(String tag) {            
            return HtmlTag(tag, "", false);
        }
        
        internal String HtmlTag(String tag, String style) {
            return HtmlTag(tag, style, false);
        }
        
        /// <summary>
        /// For example, HtmlTag("table", "width:100%", false) gives &lt;table
        /// style="width:100%"&gt;, and selfClose puts "/" just before "&gt;". Style must not be
        /// null, because StyleStr reads its Length.
        /// </summary>
        internal String HtmlTag(String tag, String style, bool selfClose) {
            return "<" + tag + StyleStr(style) + ( selfClose? "/" : "" )+ ">";
        }    
        
        /// <summary>
        /// An empty style adds no attribute at all, which keeps plain tags such as &lt;tr&gt; free
        /// of an empty style="".
        /// </summary>
        internal String StyleStr(String style) {
            if (style.Length > 0) return " style=\"" + style + "\"";
            else return "";
        }
    }
    
    /// <summary>
    /// A heading whose HTML tag number and text-mode marker both come from Level.
    /// </summary>
    public class DocTitle : DocElement {
        public String Text {get; set; } 
        public int Level {get; set; }
        
        /// <summary>
        /// Level keeps its default of 0 here, which gives an h0 tag in HTML and no marker in text.
        /// </summary>
        public DocTitle(String text) {
             Text = text;
        }
    
        public DocTitle(String text, int level) : this(text) {
            Level = level;
        }
        
        public override String ToHtml()
        {
            return HtmlTag("h"+Level )+ Text + HtmlTag("/h"+Level) + Environment.NewLine;
        }
        
        public override String ToText()
        {
            String r = "";
            
            // Lower levels get more emphasis. Level 2 with "Totals" gives "** Totals" plus a
            // newline. Any level outside 1 to 5, including 0 and 6, gets no prefix.
            switch (Level) {
                case 1: r = "*** " ; break ;
                case 2: r = "** " ; break ;
                case 3: r = "* " ; break ;
                case 4: r = "> " ; break ;
                case 5: r = "- " ; break ;
            }
            
            return r + Text + Environment.NewLine;
        }
    }
    
        
    /// <summary>
    /// Opens a table in HTML only.
    /// </summary>
    public class DocTableStart : DocElement {
        private String Style;
        public DocTableStart() {
            Style = "";
        }
        public DocTableStart(String style) {
            Style = style;
        }
        public override String ToHtml()
        {
            return HtmlTag("table" , Style) + Environment.NewLine ;
        }

        public override String ToText()
        {
            // Plain text has no table frame, so rows follow whatever came before them directly.
            return "";
        }
    }
    
    
    public class DocTableEnd : DocElement {
        public override String ToHtml()
        {            
            return HtmlTag("/table") + Environment.NewLine;
        }

        public override String ToText()
        {            
            // Leaves a blank line after the last row in text output.
            return  Environment.NewLine;
        }
    }
    
    
    /// <summary>
    /// A single cell. It writes no row tags, so a row built from these cells is finished by
    /// DocTableRowClose.
    /// </summary>
    public class DocTableData : DocElement {
        
        
        private String rowStyle;
        private String data;
        private int width;
        private String tagExtra;
        
        public DocTableData(String txt) {
            Init(txt,"",0,"");
        }

        public DocTableData(String txt, String rStyle) {
            Init(txt,rStyle,0,"");
        }

        public DocTableData(String txt, String rStyle, int w) {
            Init(txt,rStyle,w,"");
        }
                      
        public DocTableData(String txt, String rStyle, int w, String te) {
            Init(txt,rStyle, w, te);
        }
        
        
        private void Init(String dText, String rStyle, int tWidth, String tExtra)
        {
            data = dText;
            rowStyle = rStyle;            
            width = tWidth;
            tagExtra = tExtra;
        }
        public override String ToHtml()
        { 
            // tagExtra is placed inside the td tag after a space. With tagExtra colspan="2" and
            // style "color:red", the result is <td colspan="2" style="color:red">. A null tagExtra
            // adds nothing, but a null rowStyle fails in StyleStr.
            return "" 
                + HtmlTag("td" + ( string.IsNullOrWhiteSpace( tagExtra)? string.Empty:" "  ) + tagExtra , rowStyle ) 
                + data
                + HtmlTag("/td" , "") ;
        }

        public override String ToText()
        {            
            // Null data counts as empty. Text shorter than width is padded with spaces, so width
            // 10 and "Car" give "Car" plus 7 spaces. Longer text is neither cut nor followed by a
            // separator, and width 0 adds no padding. No newline is added, so cells on one row run
            // together until DocTableRowClose.
            String cText  = data ?? "";
            
            if (cText.Length < width) {
                            int padding = width - cText.Length;
                            for(int i = 0 ; i< padding; i++)
                                cText += " ";                            
            };
            return cText;
        }
    }
    
    public class DocTableRowClose : DocElement {        
        public DocTableRowClose() {            
        }
        
        public override String ToHtml()
        {
            // Emits only the closing tag; the row is opened before its DocTableData cells are
            // added.
            return "" 
                + HtmlTag("/tr" , "") ;
        }

        public override String ToText()
        {            
            // Ends the text line that the preceding cells were written onto.
            return  Environment.NewLine;
        }
    }
    
    /// <summary>
    /// A complete row with one shared text column width; the HTML rendering ignores the width.
    /// </summary>
    public class DocTableRow : DocElement {
        private List< String > Texts;       
        private String rowStyle;
        private int colWidth;
        /// <summary>
        /// The array overloads copy the texts into a new list through ToList. The List overloads
        /// keep the caller's list itself, so changes made to it before generating show up in the
        /// output.
        /// </summary>
        public DocTableRow( String[] texts) {
            Init(texts.ToList(),"" , 0);
        }
        public DocTableRow(  String[] texts, String rStyle) {
            Init(texts.ToList(),rStyle , 0);
        }
        public DocTableRow(  String[] texts, String rStyle ,int cWidth) {
            Init(texts.ToList(),rStyle , cWidth);
        }
        
        public DocTableRow(  List< String > texts ) {            
            Init(texts,"" , 0);
        }
        
        public DocTableRow( List< String >  texts, String rStyle) {            
            Init(texts,rStyle , 0);
        }
        
        public DocTableRow(  List< String >  texts,String rStyle ,  int cWidth) {            
            Init(texts,rStyle , cWidth);
        }
        
        
        private void Init(List< String  > texts,String rStyle , int cWidth)
        {
            Texts = texts;
            colWidth = cWidth;
            rowStyle = rStyle;
        }
        

        public override String ToHtml()
        {           
            String r = "";                        
            // rowStyle goes on the tr tag; the cells are plain td tags with no style.
            r+= HtmlTag("tr" , rowStyle  );
            foreach( String t in Texts) {
                r += HtmlTag("td") + t + HtmlTag("/td");
            }           
            r +=HtmlTag("/tr") + Environment.NewLine;            
            return r ;
        }

        public override String ToText()
        {
            
            String r = "";
            
            // A colWidth of 0, the default for the shorter constructors, means 40 characters.
            int cWidth = 40;
            if (colWidth != 0) cWidth = colWidth;
            
            
            // With width 8, "Model" becomes "Model" plus 3 spaces. "Registration", which is 12
            // characters long, becomes "Registration " with a single space, so the next cell still
            // stays apart. A null entry fails on t.Length.
            foreach( String t in Texts) {
                if (cWidth-t.Length > 0) r +=  t +  new String(' ', cWidth-t.Length );
                else r +=  t + new String(' ', 1);
            }                        
            return r + Environment.NewLine; 
        }         
    }    
    
    
    /// <summary>
    /// Like DocTableRow, but each text column can have its own width.
    /// </summary>
    public class DocTableRowCustomWidth : DocElement {
        private List< String > Texts;       
        private String rowStyle;
        private List<int> colWidth;
        public DocTableRowCustomWidth(  String[] texts) {
            Init(texts.ToList(),"" , null);
        }
        public DocTableRowCustomWidth(  String[] texts, String rStyle) {
            Init(texts.ToList(),rStyle , null);
        }
        /// <summary>
        /// This is the only array overload that accepts widths. A call with just texts or with
        /// texts and a style binds to the shorter constructors above.
        /// </summary>
        public DocTableRowCustomWidth(  String[] texts, String rStyle = "" ,List<int> cellWith = null) {
            Init(texts.ToList(),rStyle , cellWith);
        }
        
        public DocTableRowCustomWidth(  List< String > texts ) {            
            Init(texts,"" , null);
        }
        
        public DocTableRowCustomWidth(  List< String > texts , String rStyle) {            
            Init(texts,rStyle , null);
        }
        
        public DocTableRowCustomWidth(   List< String > texts , String rStyle , List<int> cWidth) {            
            Init(texts,rStyle , cWidth);
        }
        
        
        private void Init(List< String >  texts,String rStyle , List<int> cWidth)
        {
            Texts = texts;
            colWidth = cWidth;
            rowStyle = rStyle;
        }
        

        public override String ToHtml()
        {
           
            String r = "";                        
            r+= HtmlTag("tr" , rowStyle  );
            foreach( String t in Texts) {
                r += HtmlTag("td") + t + HtmlTag("/td");
            }           
            r +=HtmlTag("/tr") + Environment.NewLine;            
            return r ;
        }

        public override String ToText()
        {
            
            String r = "";
             
            int cWidth;
             for(int i=0;i<Texts.Count;i++) {
                 String t = Texts[i];
                 
                 // Column i uses colWidth[i] when the list is long enough. Otherwise it falls back
                 // to 40, as it also does for a null list. Widths [10, 5] with three cells give
                 // 10, 5 and 40.
                 if (colWidth != null && colWidth.Count > i  ) cWidth= colWidth[i];
                 else cWidth = 40;                 
                 
                
                // Same padding rule as DocTableRow: shorter text is padded to the width, and
                // longer text gets one space.
                if (cWidth-t.Length > 0) r +=  t +  new String(' ', cWidth-t.Length );
                else r +=  t + new String(' ', 1);
            }                        
            return r + Environment.NewLine; 
        }         
    }   
    
    
    
    public class DocLineBreak : DocElement {
        public override String ToHtml()
        {            
            // HtmlTag("br/") yields "<br/>".
            return HtmlTag("br/") + Environment.NewLine;
        }

        public override String ToText()
        {            
            return  Environment.NewLine;
        }
    }
    
    

    /// <summary>
    /// style is only ever set to empty here, so the tag is always a bare &lt;p&gt;.
    /// </summary>
    public class DocParagraphStart : DocElement
    {
        private string style;
        public DocParagraphStart()
        {
            style = "";
        }

        public override String ToHtml()
        {            
            return HtmlTag("p",style) + Environment.NewLine;
        }

        public override String ToText()
        {
            return Environment.NewLine;
        }
    }
    
    /// <summary>
    /// Passed through unchanged, so a caller can insert its own markup or text that no other
    /// element produces.
    /// </summary>
    public class DocRawText : DocElement
    {
        private String Text;       
        
        public DocRawText(String text)
        {
            Text = text;
        }

        public override String ToHtml()
        {            
            // Only the HTML form adds a newline; the text form is written exactly as given.
            return Text + Environment.NewLine;
        }

        public override String ToText()
        {
            return Text;
        }
    }
    
    public class DocParagraphEnd : DocElement
    {
        public override String ToHtml()
        {            
            return HtmlTag("/p") + Environment.NewLine;
        }

        public override String ToText()
        {            
            return  Environment.NewLine;
        }
    }
    
    /// <summary>
    /// Writes the HTML header and the stylesheet, and opens the body; it contributes nothing to
    /// text output.
    /// </summary>
    public class DocBegin : DocElement
    {
        private string extraStyle;
        private bool replaceStyle;

        public DocBegin() { extraStyle = ""; replaceStyle = false; }

        /// <summary>
        /// replaceStyle keeps its default of false, so the built-in rules stay and extraStyle is
        /// appended after them.
        /// </summary>
        public DocBegin(string extraStyle) { this.extraStyle = extraStyle; }

        public DocBegin(string extraStyle,bool replaceStyle) : this(extraStyle) { this.replaceStyle = replaceStyle; }

        public override String ToHtml()
        {               
            String r = "";
        
            r+= "<html>" + Environment.NewLine;
            r+= "<head>" + Environment.NewLine;
            r+= "<meta http-equiv=\"content-type\" content=\"text/html; charset=UTF-8\"> <meta http-equiv=\"content-language\" content=\"en\">" + Environment.NewLine;
            r+= "<title>Report</title>" + Environment.NewLine;
            r+= "<style type=\"text/css\">" + Environment.NewLine;

            // With replaceStyle true, the built-in rules are left out and extraStyle is the whole
            // stylesheet.
            if (!replaceStyle)
            {
                r += "body {font-family: Verdana,Helvetica,Arial,sans-serif;font-size: small; zoom: 100%}" + Environment.NewLine; ;
                r += "code,pre {font-family: \"Courier New\",Courier,monospace;font-size: 1em;}" + Environment.NewLine;
                r += "h1 {padding: 2px;border-left: 4px solid #FFCC00;border-bottom: 1px solid #FFCC00;}" + Environment.NewLine;
                r += "h2 {padding: 2px;border-left: 4px solid #FFCC00;border-bottom: 1px solid #FFCC00;}" + Environment.NewLine;
                r += "h3 {padding: 2px;border-left: 4px solid #FFCC00;border-bottom: 1px solid #FFCC00;}" + Environment.NewLine;
                r += "h4 {padding: 2px;border-left: 4px solid #FFCC00;border-bottom: 1px solid #FFCC00;}" + Environment.NewLine;
                r += "h5 {padding: 2px;border-left: 4px solid #FFCC00;border-bottom: 1px solid #FFCC00;}" + Environment.NewLine;
                r += "h6 {padding: 2px;border-left: 4px solid #FFCC00;border-bottom: 1px solid #FFCC00;}" + Environment.NewLine;
                r += "pre {margin-left: 25px;margin-right: 25px;padding: 5px;background-color: #EEEEEE;border: 1px solid black;}" + Environment.NewLine;
                r += "p.note {padding: 5px;background-color: #DDDDFF;border: 1px solid blue;}" + Environment.NewLine;
                r += "acronym {cursor: help;border-bottom: 1px dotted black;}" + Environment.NewLine;
                r += "td{padding: 2px 16px 2px 2px;}" + Environment.NewLine;
            }
            // extraStyle comes after the built-in rules, so under CSS cascading its rules win over
            // built-in ones of equal specificity. A null value concatenates as empty.
            r += extraStyle;

            r+= "</style>" + Environment.NewLine;
            r+= "</head>" + Environment.NewLine;               
            r+= "<body>" + Environment.NewLine;                   
                
            return r;
        }

        public override String ToText()
        {
            return "";
        }
    }
    
    public class DocEnd : DocElement
    {
        public override String ToHtml()
        {            
            // Only the body element is closed here.
            return HtmlTag("/body") + Environment.NewLine;
        }

        public override String ToText()
        {            
            return  Environment.NewLine;
        }
    }
    
    /// <summary>
    /// Holds the elements in insertion order. Both outputs can be generated from the same list, any
    /// number of times, until Clear empties it.
    /// </summary>
    public class DocGenerator
    {
        private List< DocElement > DocElementsList;
        public DocGenerator()
        {
             DocElementsList = new List<DocElement>();
        }

        public void Clear()
        {
            DocElementsList.Clear();
        }

        public void Add(DocElement el)
        {
            DocElementsList.Add(el);
        }

        public String GenerateHtml()
        {
            String r = "";
            
            // Each element's HTML is appended as is, so valid markup depends on the order of Add
            // calls, with DocBegin first and DocEnd last. An empty list gives an empty string.
            foreach( DocElement d in DocElementsList)  {
                r += d.ToHtml();
            }
            
            return r;
        }

        public String GenerateText()
        {
            String r = "";
            
            // Elements with no text form, such as DocBegin and DocTableStart, add nothing here.
            // Spacing in text output comes from the newlines that the row, paragraph and end
            // elements return.
            foreach( DocElement d in DocElementsList)  {
                r += d.ToText();
            }
            
            return r;
        }
    }
}

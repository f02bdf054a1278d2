/*
 * Represents one node of a document tree: a name, attributes, meta-attributes and an ordered list
 * of children. The Perform and Hide flags that Document's XML output reads are kept in the
 * meta-attributes. Copies are made through Document's type registry, so a registered subclass
 * survives copying.
 */
using System;
using System.Collections.Generic;

namespace Caltafen
{
   public class Element: baseObject, IChild
   {
      private Dictionary< string, string > _Attributes; 
      private Dictionary< string, string> _Vars; 
      private List< IChild > _Childs;


      internal int LineNumber   { get; set; }
      internal string File { get; set; } 


	   /// <summary>
	   /// Copies the name, source position, attributes and meta-attributes, but no children.
	   /// </summary>
	   public  Element SoftCopy()
	   {
		   Element res = Document.NewElementTyped(Name);
		   res.Name = Name;
		   res.SourceCodePosition = this.SourceCodePosition;
		   foreach (var ati in Attributes)
		   {
			   res.Attributes[ati.Key] = ati.Value;
		   }
		   foreach (var dat in Meta_Attributes)
		   {
			   res.Meta_Attributes[dat.Key] = dat.Value;
		   }

		   return res;

	   }
		/// <summary>
		/// Recursively copies children too. Element, text and CDATA children are rebuilt as new
		/// objects, and a child of any other type is left out.
		/// </summary>
		public Element Copy()
		{

			Element res = Document.NewElementTyped(Name);
			res.Name = Name;
			res.SourceCodePosition = this.SourceCodePosition;
			foreach (var ati in Attributes)
			{
				res.Attributes[ati.Key] = ati.Value;
			}
			foreach (var dat in Meta_Attributes)
			{
				res.Meta_Attributes[dat.Key] = dat.Value;
			}
			foreach (var ch in Childs)
			{
				if (ch.Type == childTypes.Node)
				{
					Element g = (Element)ch;
					res.Childs.Add(g.Copy());
				}

				else if (ch.Type == childTypes.Text)
				{
					TextChild tx = new TextChild();
					TextChild src = (TextChild)ch;
					tx.SourceCodePosition = src.SourceCodePosition;
					tx.Text = src.Text;

					res.Childs.Add(tx);
				}

				else if (ch.Type == childTypes.CData)
				{
					CDataChild dt = new CDataChild();
					CDataChild src = (CDataChild)ch;
					dt.SourceCodePosition = src.SourceCodePosition;
					dt.Data = src.Data;
					dt.NoBlock = src.NoBlock;
					res.Childs.Add(dt);
				}
			}
			return res;
		}

		/// <summary>
		/// Stored as the "dkl/perform" meta-attribute. It reads true only when the trimmed value is
		/// "true" in any case, so " TRUE " is true and "yes" is false.
		/// </summary>
		public bool Perform
		{
			get
			{
				if (!Meta_Attributes.ContainsKey("dkl/perform"))
				{
					return false;
				}
				if (Meta_Attributes["dkl/perform"] == null)
				{
					return false;
				}
				if (Meta_Attributes["dkl/perform"].Trim().ToLower() == "true")
				{
					return true;
				}
				return false;
			}
			set
			{
				Meta_Attributes["dkl/perform"] = value ? "true" : "false";
			}
		}

		/// <summary>
		/// Follows the same rule as Perform, on "dkl/hide-element"; GetXml omits hidden elements
		/// together with all their children.
		/// </summary>
		public bool Hide
		{
			get
			{
				if (!Meta_Attributes.ContainsKey("dkl/hide-element"))
				{
					return false;
				}
				if (Meta_Attributes["dkl/hide-element"] == null)
				{
					return false;
				}
				if (Meta_Attributes["dkl/hide-element"].Trim().ToLower() == "true")
				{
					return true;
				}
				return false;
			}
			set
			{
				Meta_Attributes["dkl/hide-element"] = value ? "true" : "false";
			}
		}
					
		/// <summary>
		/// Set by Document's serializer and read by NearOf.
		/// </summary>
		internal int XMLLine { get; set; }
      public string Name { get;  set; }
      public childTypes Type
      {
         get
         {
            return childTypes.Node;
         }
      }
      public Dictionary< string, string> Attributes
      {
         get
         {
            return _Attributes;
         }
      }
      public Dictionary< string, string> Meta_Attributes
      {
         get
         {
            return _Vars;
         }  
      }
      
		public List< IChild > Childs
      {
         get
         {
            return _Childs;
         }
      }
		/// <summary>
		/// All three collections are created here and exposed only through getters, so they are
		/// never null.
		/// </summary>
		public Element()
		{
			_Attributes = new Dictionary<string, string>();
			_Childs = new List<IChild>();
			_Vars = new Dictionary<string, string>();
		}





	}
}

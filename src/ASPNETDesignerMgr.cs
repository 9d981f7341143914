/*
 * Turns a snippet of ASP.NET control markup into design-time HTML. Translate first rewrites the
 * text with FixControl, which turns datagrid columns into template columns and removes
 * AutoPostBack, then parses it against a MyDesignerHost. It then builds the control's designer by
 * reflection and returns that designer's GetDesignTimeHtml output. The host roots a Page sited by
 * MySite, and it answers service requests from a name-keyed table holding a type resolution
 * service and a web form reference manager. Any failure yields an empty string plus a message that
 * GetError reads back; most members pass trace text to AddNote, whose body is empty.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Web;
using System.Web.UI;
using System.Web.UI.Design;
using System.Runtime.InteropServices;

namespace ELLEDEX
{
	/// <summary>
	/// With ClassInterfaceType.None, COM clients reach this class only through IASPNetDesignerMgr.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	public class ASPNetDesignerMgr : IASPNetDesignerMgr
	{
		/// <summary>
		/// Built once per manager and reused by every Translate call as the parser's service
		/// provider.
		/// </summary>
		public MyDesignerHost designerHost;
		/// <summary>
		/// Holds the error text of the most recent Translate call only, because Translate clears it
		/// on entry.
		/// </summary>
		internal string errorMessage;

		public ASPNetDesignerMgr()
		{
			designerHost = new MyDesignerHost(this);
		}

		/// <summary>
		/// Receives trace text from the host, site and services; the body is empty, so the text
		/// goes nowhere.
		/// </summary>
		public void AddNote(string note)
		{
		}

		
		/// <summary>
		/// Rewrites markup with sequential regex replacements, each run on the previous result, and
		/// returns the final string.
		/// </summary>
		internal string FixControl(string controlString)
		{
			// The intention for this is to transform databound
			// controls into templatecolumn controls
			string [] colTypes;
			System.Text.RegularExpressions.Regex r1;
			System.Text.RegularExpressions.Regex r2;
			System.Text.RegularExpressions.Regex r3;
			System.Text.RegularExpressions.Regex r4;
			System.Text.RegularExpressions.Regex r5;
			System.Text.RegularExpressions.Regex r6;
			System.Text.RegularExpressions.Regex r7;
			System.Text.RegularExpressions.Regex r8;
			
			// Column rewriting runs only if an asp:datagrid tag appears anywhere in the text
			// (case-insensitive); the AutoPostBack removal below runs either way.
			if(System.Text.RegularExpressions.Regex.IsMatch(controlString,"<asp:datagrid", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) {
				// Each type is tried against six patterns, and each replacement emits a
				// TemplateColumn, which none of these patterns match again.
				colTypes = new string [] { "Bound", "Button", "EditCommand", "HyperLink" };
				foreach (string t in colTypes) {
					
					// First look for the pattern: <asp:QQQColumn, anything, and headerText="Blah", and />
					r1 = new System.Text.RegularExpressions.Regex("<ASP:" + t + "Column[^>]*(?<ht>HeaderText\\s*=\\s*[\"'][^\"']+[\"'])[^>]*/>", 
						System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
					// Example: <asp:BoundColumn DataField="x" HeaderText="Name" /> becomes
					// <ASP:TemplateColumn
					// HeaderText="Name"><ItemTemplate>abc</ItemTemplate></ASP:TemplateColumn>. An
					// empty quoted HeaderText="" fails here and in the next pattern, so the
					// catch-all below drops it.
					controlString = r1.Replace(controlString,"<ASP:TemplateColumn ${ht}><ItemTemplate>abc</ItemTemplate></ASP:TemplateColumn>");

					// Next look for the pattern: <asp:QQQColumn, anything, and headerText=Blah, and />.
					r2 = new System.Text.RegularExpressions.Regex("<ASP:" + t + "Column[^>]*(?<ht>HeaderText\\s*=\\s*[\\w]+)[^>]*/>",
						System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
					// An unquoted value must be word characters, e.g. HeaderText=Name; a quote
					// after = cannot match \w.
					controlString = r2.Replace(controlString,"<ASP:TemplateColumn ${ht}><ItemTemplate>abc</ItemTemplate></ASP:TemplateColumn>");

					// In case that didn't match, try to match one witout a headerText element.
					r3 = new System.Text.RegularExpressions.Regex("<ASP:" + t + "Column[^>]*/>",
						System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
					// Must run after the two header-keeping patterns, since it matches every
					// self-closing column of this type and discards its HeaderText.
					controlString = r3.Replace(controlString,"<ASP:TemplateColumn><ItemTemplate>abc</ItemTemplate></ASP:TemplateColumn>");
					
					// Next look for the pattern: <asp:QQQColumn, anything, and headerText="Blah", and >...</asp:QQColumn>
					r4 = new System.Text.RegularExpressions.Regex("<ASP:" + t + "Column[^>]*(?<ht>HeaderText\\s*=\\s*[\"'][^\"']+[\"'])[^>]*>[ \t\n\r]*</ASP:" + t + "Column>", 
						System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
					// Matches open/close pairs whose body holds only whitespace; a column with
					// child content is left unchanged.
					controlString = r4.Replace(controlString,"<ASP:TemplateColumn ${ht}><ItemTemplate>abc</ItemTemplate></ASP:TemplateColumn>");
					
					// Next look for the pattern: <asp:QQQColumn, anything, and headerText=Blah, and >...</asp:QQQColumn>
					r5 = new System.Text.RegularExpressions.Regex("<ASP:" + t + "Column[^>]*(?<ht>HeaderText\\s*=\\s*[\\w]+)[^>]*>[ \t\n\r]*</ASP:" + t + "Column>",
						System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
					controlString = r5.Replace(controlString,"<ASP:TemplateColumn ${ht}><ItemTemplate>abc</ItemTemplate></ASP:TemplateColumn>");
		
					// In case that didn't match, try to match one witout a headerText element.
					r6 = new System.Text.RegularExpressions.Regex("<ASP:" + t + "Column[^>]*>[ \t\n\r]*</ASP:" + t + "Column>",
						System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
					// Last of the paired forms for the same reason as the self-closing catch-all:
					// it keeps no HeaderText.
					controlString = r6.Replace(controlString,"<ASP:TemplateColumn><ItemTemplate>abc</ItemTemplate></ASP:TemplateColumn>");
				}
			}
			
			// Strip any AutoPostBack attribute.
			r7 = new System.Text.RegularExpressions.Regex("AutoPostBack[ \t\n]*=[ \t\n]*\"[^\"]*\"?",
				System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			// Removes a quoted value even with its closing quote missing, e.g. AutoPostBack =
			// "true" disappears whole and leaves the space before it.
			controlString = r7.Replace(controlString,"");

			// Data-binding form: the value runs to the first % or >, then takes an optional %>.
			r7 = new System.Text.RegularExpressions.Regex("AutoPostBack[ \t\n]*=[ \t\n]*<%#[^%>]*(%>)?",
				System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			controlString = r7.Replace(controlString,"");
		
			// Catches an unquoted value, which runs up to the next quote, whitespace or tag end. It must
			// come after the two forms above, or it would cut a quoted or data-bound value partway
			// and leave the rest behind.
			r7 = new System.Text.RegularExpressions.Regex("AutoPostBack[ \t\n]*=[ \t\n]*[^\" \t\n/>]*",
				System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			controlString = r7.Replace(controlString,"");

			r8 = new System.Text.RegularExpressions.Regex("AutoPostBack[ \t\n]*",
				System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			// Last pass deletes any remaining bare AutoPostBack word and the whitespace after it,
			// wherever the word appears.
			controlString = r8.Replace(controlString,"");

			return(controlString);
		}

		/// <summary>
		/// Returns design-time HTML for the first parsed control, or an empty string on a null
		/// parse or any exception.
		/// </summary>
		public string Translate(string controlString, string directives)
		{
			Control code;

			// Cleared first so GetError reports only this call's failure.
			errorMessage = "";
			try {		
				controlString = FixControl(controlString);

				// The host serves as the service provider for parsing; directives are passed
				// through as given.
				code = ControlParser.ParseControl(
					designerHost,
					controlString, directives);
				// A null parse result returns an empty string and records no error.
				if (null == code) return "";
				// Gives an unnamed control a type-based ID, e.g. a Button gets ID Button1.
				if (null == code.ID) code.ID = code.GetType().Name + "1";

				Type type = code.GetType();
				DesignerAttribute da = (DesignerAttribute) TypeDescriptor.GetAttributes(type) [typeof(DesignerAttribute)];
				// Assumes the control type carries a DesignerAttribute whose type resolves and has
				// a public parameterless constructor. Otherwise a null reference ends up in the
				// general catch, which returns an empty string and records the exception.
				Type designerType = Type.GetType(da.DesignerTypeName);
				// Invokes the designer's public parameterless constructor with no arguments.
				ControlDesigner cd = (ControlDesigner) designerType.GetConstructor(new Type[] {}).Invoke(new object[]{});

				// We set the component explicitly because we
				// no longer have a designer attached representation
				cd.Initialize(code);

				// The designer works on the control passed to Initialize, not on any sited
				// instance.
				return cd.GetDesignTimeHtml();
				
			} catch(HttpParseException e) {
				// Caught before the general handler so that an empty message is reported as
				// Unknown error.
				if (e.Message != "")
					errorMessage = errorMessage + e.GetType() + ": " + e.Message;
				else errorMessage = errorMessage + e.GetType() + ": Unknown error";
				return "";
			} catch(Exception e) {
				// Message format is the exception type name, a colon, then its message.
				errorMessage = errorMessage + e.GetType() + ": " + e.Message;
				return "";
			}
		}

		/// <summary>
		/// Empty after a successful call or a null parse, because Translate resets it on entry.
		/// </summary>
		public string GetError()
		{
			return errorMessage;
		}
	}

	/// <summary>
	/// Design-time host handed to the control parser; its GetService and the Page's site are the
	/// paths by which parsing code reaches the registered services.
	/// </summary>
	public class MyDesignerHost : IDesignerHost
	{
		/// <summary>
		/// Keys are Type.FullName strings, matching how GetService looks services up.
		/// </summary>
		protected Hashtable MyServices;
		protected ServiceContainer MyServiceContainer;
		protected ASPNetDesignerMgr DesignerMgr;
		
		public MyDesignerHost(ASPNetDesignerMgr designerMgr)
		{
			DesignerMgr = designerMgr;
			MyServiceContainer = new ServiceContainer();
			MyServices = new Hashtable();
			// Key spelling must equal the interface's full name exactly, or GetService will not
			// find the entry.
			MyServices ["System.ComponentModel.Design.ITypeResolutionService"] = new MyTypeResolutionService(designerMgr);
			MyServices ["System.Web.UI.Design.IWebFormReferenceManager"] = new MyWebFormReferenceManager(designerMgr);

			// The page's site points back to this host, so a service requested from the page
			// arrives at GetService here.
			Page p = new Page();
			p.Site = new MySite(designerMgr, this);
			p.DesignerInitialize();
			MyRootComponent = p;
		}

		//
		// IDesignerHost interface
		//
		
		protected IContainer MyContainer;
		public IContainer Container
		{
			get { DesignerMgr.AddNote ("DesignerHost.Get_Container\n");	return MyContainer; }
		}

		protected bool MyInTransaction;
		public bool InTransaction
		{
			get { DesignerMgr.AddNote ("DesignerHost.Get_InTransaction\n"); return MyInTransaction; }
		}

		protected bool MyLoading;
		public bool Loading
		{
			get {DesignerMgr.AddNote ("DesignerHost.Get_Loading\n"); return MyLoading; }
		}

		protected IComponent MyRootComponent;
		public IComponent RootComponent
		{
			get { DesignerMgr.AddNote ("DesignerHost.Get_RootComponent\n"); return MyRootComponent; }
		}

		protected string MyRootComponentClassName;
		public string RootComponentClassName
		{
			get { DesignerMgr.AddNote ("DesignerHost.Get_RootComponentClassName\n"); return MyRootComponentClassName; }
		}

		protected string MyTransactionDescription;
		public string TransactionDescription
		{
			get { DesignerMgr.AddNote ("DesignerHost.Get_TransactionDescription\n"); return MyTransactionDescription; }
		}

		public void Activate()
		{
			DesignerMgr.AddNote ("DesignerHost.Activate\n");
		}

		public IComponent CreateComponent(Type t)
		{
			DesignerMgr.AddNote ("DesignerHost.CreateComponent\n");
			return null;
		}

		public IComponent CreateComponent(Type t, string s)
		{
			DesignerMgr.AddNote ("DesignerHost.CreateComponent2\n");
			return null;
		}

		public DesignerTransaction CreateTransaction()
		{
			DesignerMgr.AddNote ("DesignerHost.CreateTransaction\n");
			return null;
		}

		public DesignerTransaction CreateTransaction(string s)
		{
			DesignerMgr.AddNote ("DesignerHost.CreateTransaction2\n");
			return null;
		}

		public void DestroyComponent(IComponent c)
		{
			DesignerMgr.AddNote ("DesignerHost.DestroyComponent\n");
		}

		public IDesigner GetDesigner(IComponent c)
		{
			DesignerMgr.AddNote ("DesignerHost.GetDesigner\n");
			return null;
		}

		/// <summary>
		/// Resolves through Type.GetType, so names without an assembly qualifier resolve only in
		/// this assembly or mscorlib.
		/// </summary>
		public Type GetType(string s)
		{
			DesignerMgr.AddNote ("DesignerHost.GetType\n");
			return Type.GetType(s);
		}
		
		//
		// IServiceContainer interface
		//
		
		public void AddService(Type t, object o)
		{
			DesignerMgr.AddNote ("DesignerHost.AddService\n");
		}
		
		public void AddService(Type t, ServiceCreatorCallback s)
		{
			DesignerMgr.AddNote ("DesignerHost.AddService2\n");
		}
		
		public void AddService(Type t, object o, bool b)
		{
			DesignerMgr.AddNote ("DesignerHost.AddService3\n");
		}
		
		public void AddService(Type t, ServiceCreatorCallback s, bool b)
		{
			DesignerMgr.AddNote ("DesignerHost.AddService4\n");
		}
		
		public void RemoveService(Type t)
		{
			DesignerMgr.AddNote ("DesignerHost.RemoveService\n");
		}

		public void RemoveService(Type t, bool b)
		{
			DesignerMgr.AddNote ("DesignerHost.RemoveService2\n");
		}

		/// <summary>
		/// Table first, then the container; a null t throws at t.FullName before any lookup.
		/// </summary>
		public object GetService(Type t)
		{
			DesignerMgr.AddNote ("DesignerHost.GetService(" + t.FullName + ")\n");

			if(MyServices [t.FullName] == null) {
				DesignerMgr.AddNote ("No service available for " + t + "\n");
				// The AddService overloads only record a note, so the fallback container holds
				// nothing registered here and mostly returns null.
				return MyServiceContainer.GetService(t);
			} else return MyServices [t.FullName];
		}
		
		//
		// Events
		// 

		public event EventHandler Activated;
		public event EventHandler Deactivated;
		public event EventHandler LoadComplete;
		public event DesignerTransactionCloseEventHandler TransactionClosed;
		public event DesignerTransactionCloseEventHandler TransactionClosing;
		public event EventHandler TransactionOpened;
		public event EventHandler TransactionOpening;
		
	}
	
	/// <summary>
	/// Site for the root Page: it answers IDesignerHost with the host itself and forwards every
	/// other request to the host's GetService.
	/// </summary>
	internal class MySite : ISite
	{
		protected IDesignerHost TheDesignerHost;
		protected ASPNetDesignerMgr DesignerMgr;
		
		/// <summary>
		/// Sets only the manager and host; the other fields keep their defaults, so DesignMode
		/// reads false and Name null until set.
		/// </summary>
		public MySite(ASPNetDesignerMgr designerMgr, IDesignerHost designerHost)
		{
			DesignerMgr = designerMgr;
			TheDesignerHost = designerHost;
		}
			
		public IComponent Component
		{
			get {DesignerMgr.AddNote ("Site.get_Component\n");	return MyComponent; }
		}
		
		public IContainer Container
		{
			get {DesignerMgr.AddNote ("Site.get_Container\n"); 	return MyContainer; }
		}

		public bool DesignMode
		{
			get {DesignerMgr.AddNote ("Site.get_DesignMode\n");	return MyDesignMode; }
		}

		public string Name
		{
			get {DesignerMgr.AddNote ("Site.get_Name\n");	return MyName; }
			set {DesignerMgr.AddNote ("Site.set_name\n"); MyName = value; }
		}

		//
		// IServiceProvider
		//
		
		public object GetService(Type t)
		{
			DesignerMgr.AddNote ("Site.GetService(" + t.FullName + ")\n");

			// Matched by full-name string rather than by Type identity.
			if(t.FullName == "System.ComponentModel.Design.IDesignerHost") 
				return TheDesignerHost;
			else 
				return TheDesignerHost.GetService(t);
		}

		//
		// Internals
		//
		
		protected IComponent MyComponent;
		protected IContainer MyContainer;
		protected bool MyDesignMode;
		protected string MyName;
		protected Hashtable MyServices;
		protected ServiceContainer MyServiceContainer;
		
		public MySite()
		{
			MyComponent = null;
			MyContainer = null;
			MyDesignMode = true;
			MyName = "";
			MyServiceContainer = new ServiceContainer();
		}
	}

	/// <summary>
	/// Loads assemblies and resolves types through the runtime's default mechanisms.
	/// </summary>
	public class MyTypeResolutionService : ITypeResolutionService
	{
		protected ASPNetDesignerMgr DesignerMgr;

		public MyTypeResolutionService(ASPNetDesignerMgr designerMgr)
		{
			DesignerMgr = designerMgr;
		}

		public System.Reflection.Assembly GetAssembly(System.Reflection.AssemblyName a)
		{
			DesignerMgr.AddNote ("TypeResolutionService.GetAssembly (" + a.Name + ")\n");
			try {
				// A load failure is noted and turned into null.
				return System.Reflection.Assembly.Load(a);
			} catch(Exception x) {
				DesignerMgr.AddNote ("Problem (" + x.Message + ")\n");
				return null;
			}
		}
		
		public System.Reflection.Assembly GetAssembly(System.Reflection.AssemblyName a, bool b)
		{
			DesignerMgr.AddNote ("TypeResolutionService.GetAssembly2 (" + a.Name + ")\n");
			try {
				return System.Reflection.Assembly.Load(a);
			} catch(Exception x) {
				DesignerMgr.AddNote ("Problem (" + x.Message + ")\n");
				// The flag works as throw-on-error: when true, the load exception is rethrown
				// after being noted.
				if (b) throw;
				return null;
			}
		}

		public Type GetType(string s)
		{
			DesignerMgr.AddNote ("TypeResolutionService.GetType\n");
			return Type.GetType(s);
		}

		public Type GetType(string s, bool b)
		{
			DesignerMgr.AddNote ("TypeResolutionService.GetType1\n");
			return Type.GetType(s, b);
		}
	
		/// <summary>
		/// The flags are passed as throwOnError and ignoreCase; with throwOnError true, a failed
		/// lookup throws from the note line before the return.
		/// </summary>
		public Type GetType(string s, bool b1, bool b2)
		{
			DesignerMgr.AddNote ("TypeResolutionService.GetType2(" + s + "," + b1 + "," + b2 + ")\n");
			DesignerMgr.AddNote ("... " + Type.GetType(s, b1, b2) + "\n");
			return Type.GetType(s, b1, b2);
		}

		public void ReferenceAssembly(System.Reflection.AssemblyName a)
		{
			DesignerMgr.AddNote ("TypeResolutionService.ReferenceAssembly\n");
		}
		
		public string GetPathOfAssembly(System.Reflection.AssemblyName a)
		{
			DesignerMgr.AddNote ("TypeResolutionService.GetPathOfAssemblyName\n");
			return "";
		}
		
	}

	/// <summary>
	/// Answers every request with an empty string or null, noting each call.
	/// </summary>
	internal class MyWebFormReferenceManager : IWebFormReferenceManager
	{
		protected ASPNetDesignerMgr DesignerMgr;
		
		public MyWebFormReferenceManager(ASPNetDesignerMgr designerMgr)
		{
			DesignerMgr = designerMgr;
		}

		public string GetRegisterDirectives()
		{
			DesignerMgr.AddNote ("WebFormReferenceManager.GetRegisterDirectives()\n");
			return "";
		}
		
		public string GetTagPrefix(Type objectType)
		{
			DesignerMgr.AddNote ("WebFormReferenceManager.GetTagPrefix\n");
			return "";
		}

		public Type GetObjectType(string s1, string s2)
		{
			DesignerMgr.AddNote ("WebFormReferenceManager.GetObjectType\n");
			return null;
		}

	}

}

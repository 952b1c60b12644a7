/*
 * Fixed texts of the extension framework: log formats (gac*) and the fragments of the host's UI
 * definition markup (guix*), an XML document that CPLLCSDKUIX joins from them: a header with the
 * tile and navigation, pages of control and button groups, and a footer with the alerts. Attribute
 * name fragments start with their separating space; bound values are written {property}.
 */
namespace SOLNOTEC.SDK.Extension
	{
	/// <summary>
	/// Holds only const strings, so every member is fixed when the code is built and the class
	/// keeps no state. Members with {0}-style slots are composite format strings for string.Format.
	/// The rest are pieces that are joined as they are.
	/// </summary>
	public static class CPLLCSDKExtensionStrings
		{
		/// <summary>
		/// The const members below that add EOL compile only because CPLLCSDKUIX.cEOL is itself a
		/// constant. Changing it changes the line end after every tag built from them.
		/// </summary>
		private const string EOL				= CPLLCSDKUIX.cEOL;
		/// <summary>
		/// This has three slots, so a call needs at least three arguments. With fewer,
		/// string.Format throws a FormatException instead of writing the log line.
		/// </summary>
		public const string gacFormat014		= "{0} : ApplyConfigurationItems : {1} : {2}";
		public const string gacFormat030		= "{0} : refresh : {1}";
		/// <summary>
		/// This has no slots, so it is a prefix joined in front of a text rather than formatted.
		/// </summary>
		public const string gacFormat037		= "HVAC : ";
		public const string gacFormat060		= "{0} : set cool to {1}";
		public const string gacFormat061		= "{0} : set heat to {1}";
		public const string gacFormat062		= "{0} : set auto to {1}";
		public const string gacFormat063		= "{0} : set slab to {1}";
		public const string gacFormat064		= "{0} : set slab on {1}";
		public const string gacFormat065		= "{0} : set fan speed {1}";
		/// <summary>
		/// It starts with a space and a colon, so it is appended to a line that already names its
		/// subject.
		/// </summary>
		public const string gacFormat066		= " : sync";
		public const string gacFormat067		= "{0} : push heat {1}";
		public const string gacFormat068		= "{0} : push cool {1}";
		public const string gacFormat069		= "{0} : push auto {1}";
		public const string gacFormat070		= " : push mode ";
		/// <summary>
		/// These are lowercase because they are written as markup attribute values. bool.ToString
		/// would give "False" and "True".
		/// </summary>
		public const string guixFormat000	= "false";
		public const string guixFormat001	= "true";
		public const string guixFormat002	= "{0}<Header>{1}";
		/// <summary>
		/// {0} is written twice before the tag. An indent unit of two spaces therefore gives four,
		/// and {3} ends the line.
		/// </summary>
		public const string guixFormat003	= "{0}{0}<Page id=\"{1}\" default=\"{2}\">{3}";
		public const string guixFormat004	= "<Alerts>" + EOL;
		public const string guixFormat005	= "</Alerts>" + EOL;
		public const string guixFormat006	= EOL;
		public const string guixFormat007	= " label";
		public const string guixFormat008	= "{0}{0}<Navigation home=\"{1}\" room=\"{2}\" />{3}";
		public const string guixFormat009	= "{0}{0}<Display>{1}";
		public const string guixFormat010	= " title=\"";
		public const string guixFormat011	= "{0}{0}<Navigation home=\"{1}\" room=\"{2}\" />{3}";
		public const string guixFormat012	= "\" subtitle=\"";
		public const string guixFormat013	= "{0}<Header>{1}";
		public const string guixFormat014	= " icon";
		/// <summary>
		/// {1} and {2} follow "Tile" with no space between them. Each must therefore bring its own
		/// leading space, as the attribute-name fragments here do. {3} ends both lines.
		/// </summary>
		public const string guixFormat015	= "{0}{0}{0}<Tile{1}{2} />{3}{0}{0}</Display>{3}";
		public const string guixFormat016	= "{0}{0}{0}<Tile />{1}{0}{0}</Display>{1}";
		public const string guixFormat017	= "{0}{0}<Display>{1}";
		/// <summary>
		/// This closes an opened tag that has children, where guixFormat032 closes one without
		/// children. Exactly one of them follows each guixFormat031.
		/// </summary>
		public const string guixFormat018	= ">" + EOL;
		public const string guixFormat019	= "\"";
		public const string guixFormat020	= "{0}{0}{0}</Controls>{1}";
		public const string guixFormat021	= "{0}</Header>{1}{0}<Pages>{1}";
		public const string guixFormat022	= "{0}{0}<Page id=\"{1}\"";
		public const string guixFormat023	= " click=\"true\"";
		public const string guixFormat024	= " tileOnly=\"false\"";
		public const string guixFormat025	= "{0}{0}</Page>{1}";
		public const string guixFormat026	= " inputParameters=\"";
		public const string guixFormat027	= "\"";
		public const string guixFormat028	= "{0}</Pages>{1}";
		public const string guixFormat029	= "{0}<Alerts />{1}";
		/// <summary>
		/// This is one indent unit. Used as {0} in the formats above, it is repeated once per
		/// level.
		/// </summary>
		public const string guixFormat030	= "  ";
		/// <summary>
		/// This opens a tag but leaves it unclosed, so attribute fragments can be appended before
		/// the tag is finished.
		/// </summary>
		public const string guixFormat031	= "{0}<{1}";
		public const string guixFormat032	= " />";
		public const string guixFormat033	= "</";
		/// <summary>
		/// This joins an attribute-name fragment to its value. For example, " title" + this +
		/// "Name" + guixFormat035 gives ' title="Name"'.
		/// </summary>
		public const string guixFormat034	= "=\"";
		public const string guixFormat035	= "\"";
		public const string guixFormat036	= "</ControlGroup>" + EOL;
		public const string guixFormat037	= "<ControlGroup";
		public const string guixFormat038	= " id=\"";
		public const string guixFormat039	= " statusIcon";
		/// <summary>
		/// These are used as literal text. Inside a format string, a brace would have to be written
		/// doubled.
		/// </summary>
		public const string guixFormat040	= "{";
		public const string guixFormat041	= "}";
		public const string guixFormat042	= " home";
		public const string guixFormat043	= " room";
		public const string guixFormat044	= " action";
		public const string guixFormat045	= " navigation";
		public const string guixFormat046	= " altIconText";
		public const string guixFormat047	= "Tile";
		public const string guixFormat048	= " secondaryIcon";
		public const string guixFormat049	= "<ButtonGroup>" + EOL;
		public const string guixFormat050	= "</ButtonGroup>" + EOL;
		/// <summary>
		/// This must come first in the document. It opens the root element that guixFormat078
		/// closes.
		/// </summary>
		public const string guixFormat051	= "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + EOL + "<UserInterface>" + EOL;
		public const string guixFormat052	= "<ButtonGroup";
		public const string guixFormat053	= " status";
		public const string guixFormat054	= " title";
		public const string guixFormat055	= " value";
		public const string guixFormat056	= " inputParameters";
		public const string guixFormat057	= "{0}{0}{0}<Controls>{1}";
		public const string guixFormat058	= " sliderValue";
		public const string guixFormat059	= " toggleValue";
		public const string guixFormat060	= " line1Label";
		public const string guixFormat061	= " buttonLabel";
		public const string guixFormat062	= " format";
		public const string guixFormat063	= " radialValue";
		public const string guixFormat064	= " gaugeFillColor";
		public const string guixFormat065	= " errorText";
		public const string guixFormat066	= " visible";
		public const string guixFormat067	= " line2Label";
		public const string guixFormat068	= " line3Label";
		public const string guixFormat069	= " enabled";
		public const string guixFormat070	= " pressAction";
		public const string guixFormat071	= " buttonAction";
		public const string guixFormat072	= " proceedAction";
		/// <summary>
		/// This prefix ends in a colon, so the value that follows is appended directly with no
		/// separator.
		/// </summary>
		public const string guixFormat073	= "command:";
		public const string guixFormat074	= ".subtitle";
		/// <summary>
		/// This has seven slots, {0} to {6}, and every call must supply all seven.
		/// </summary>
		public const string guixFormat075	= "Button {0}: id={1} icon={2} text={3} active={4} navigation={5} action={6}";
		public const string guixFormat076	= "variable:";
		public const string guixFormat077	= " actionParameters";
		public const string guixFormat078	= "</UserInterface>" + EOL;
		public const string guixFormat079	= "<ControlGroup>" + EOL;
		public const string guixFormat080	= "translate:";
		public const string guixFormat081	= "fixed:";
		public const string guixFormat082	= "page:";
		public const string guixFormat083	= "back";
		public const string guixFormat084	= " secondaryLabel";
		public const string guixFormat085	= " messageLabel";
		public const string guixFormat086	= " navigationParameters";
		/// <summary>
		/// This has an opening brace but no closing one. A field name and guixFormat041 complete
		/// the bound value.
		/// </summary>
		public const string guixFormat087	= "{item.";
		public const string guixFormat088	= " itemLabel";
		public const string guixFormat089	= "http";
		public const string guixFormat090	= " proceedButtonLabel";
		public const string guixFormat091	= " cancelButtonLabel";
		/// <summary>
		/// Like the other attribute names here, this one starts with its own separating space.
		/// </summary>
		public const string guixFormat092	= " source";
		}
	}

/*
 * Turns an allowed-type string into the file extensions it stands for, using a fixed static table
 * that maps uniform type identifiers to extension lists given in order of precedence. A string
 * with no dot is taken to already be an extension and is passed through unchanged. A dotted string
 * is looked up as a type identifier in that table. Every member is static and the table is filled
 * once in its initializer, so no setup or call order is needed before looking anything up. Mapping
 * runs one way only: an extension such as "aiff" or "jpg" may sit under several keys, for example
 * "public.image" gathers many image extensions.
 */
using System;
using System.Collections.Generic;

namespace NORSANEX.Manifests
	{
	/// <summary>
	/// Holds no instance state; the table and the lookup are both static, so creating an instance
	/// gives access to nothing extra. Table keys are matched with the dictionary's default string
	/// comparer, which is ordinal and case-sensitive, so "Public.JPEG" does not match
	/// "public.jpeg".
	/// </summary>
	public class UTIHelper
		{
		// UTIs that we recognize, indexed by type, with a list of associated file extensions in order of precedence
		#region UTIDatabase
		private static Dictionary<String, List<String>> UTIDatabase = new Dictionary<string, List<String>>
			{
			{"public.plain-text", new List<String>{"txt","text"}},
			{"public.rtf", new List<String>{"rtf"}},
			{"public.html", new List<String>{"html", "htm"}},
			{"public.xml", new List<String>{"xml"}},
			{"public.c-source", new List<String>{"c"}},
			{"public.objective-c-source", new List<String>{"m"}},
			{"public.c-plus-plus-source", new List<String>{"cp", "cpp", "c++", "cc", "cxx"}},
			{"public.objective-c-plus-plus-source", new List<String>{"mm"}},
			{"public.c-header", new List<String>{"h"}},
			{"public.c-plus-plus-header", new List<String>{"hpp", "h++", "hxx"}},
			{"com.sun.java-source", new List<String>{"java", "jav"}},
			{"public.assembly-source", new List<String>{"s"}},
			{"com.apple.rez-source", new List<String>{"r"}},
			{"public.mig-source", new List<String>{"defs", "mig"}},
			{"com.apple.symbol-export", new List<String>{"exp"}},
			{"com.netscape.javascript-source", new List<String>{"js", "jscript", "javascript"}},
			{"public.shell-script", new List<String>{"sh", "command"}},
			{"public.csh-script", new List<String>{"csh"}},
			{"public.perl-script", new List<String>{"pl", "pm"}},
			{"public.python-script", new List<String>{"py"}},
			{"public.ruby-script", new List<String>{"rb", "rbw"}},
			{"public.php-script", new List<String>{"php", "php3", "php4", "ph3", "ph4", "phtml"}},
			{"com.sun.java-web-start", new List<String>{"jnlp"}},
			{"com.apple.applescript.text", new List<String>{"applescript"}},
			{"com.apple.applescript.script", new List<String>{"scpt"}},
			{"public.object-code", new List<String>{"o"}},
			{"com.microsoft.windows-executable", new List<String>{"exe"}},
			{"com.microsoft.windows-dynamic-link-library", new List<String>{"dll"}},
			{"com.sun.java-class", new List<String>{"class"}},
			{"com.sun.java-archive", new List<String>{"jar"}},
			{"com.apple.quartz-composer-composition", new List<String>{"qtz"}},
			{"org.gnu.gnu-tar-archive", new List<String>{"gtar"}},
			{"public.tar-archive", new List<String>{"tar"}},
			{"org.gnu.gnu-zip-archive", new List<String>{"gz","gzip"}},
			{"org.gnu.gnu-zip-tar-archive", new List<String>{"tgz"}},
			{"com.apple.binhex-archive", new List<String>{"hqx"}},
			{"com.apple.macbinary-archive", new List<String>{"bin"}},
			{"public.vcard", new List<String>{"vCrd","vcf","vcard"}},
			{"public.jpeg", new List<String>{"jpg", "jpeg"}},
			{"public.jpeg-2000", new List<String>{"jp2"}},
			{"public.tiff", new List<String>{"tif", "tiff"}},
			{"com.apple.pict", new List<String>{"pic", "pct", "pict"}},
			{"com.apple.macpaint-image", new List<String>{"pntg"}},
			{"public.png", new List<String>{"png"}},
			{"public.xbitmap-image", new List<String>{"xbm"}},
			{"com.apple.quicktime-image", new List<String>{"qif", "qtif"}},
			{"com.apple.icns", new List<String>{"icns"}},
			{"com.apple.quicktime-movie", new List<String>{"mov", "qt"}},
			{"public.avi", new List<String>{"avi", "vfw"}},
			{"public.mpeg", new List<String>{"mpg", "mpeg", "m75", "m15"}},
			{"public.mpeg-4", new List<String>{"mp4"}},
			{"public.3gpp", new List<String>{"3gp", "3gpp"}},
			{"public.3gpp2", new List<String>{"3g2", "3gp2"}},
			{"public.mp3", new List<String>{"mp3"}},
			{"public.mpeg-4-audio", new List<String>{"m4a"}},
			{"com.apple.protected-mpeg-4-audio", new List<String>{"m4p", "m4b"}},
			{"public.ulaw-audio", new List<String>{"au", "ulw", "snd"}},
			{"public.aifc-audio", new List<String>{"aifc", "aiff", "aif"}},
			{"public.aiff-audio", new List<String>{"aiff", "aif"}},
			{"com.apple.coreaudio-format", new List<String>{"caf"}},
			{"com.apple.bundle", new List<String>{"bundle"}},
			{"com.apple.application-bundle", new List<String>{"app"}},
			{"com.apple.plugin", new List<String>{"plugin"}},
			{"com.apple.metadata-importer", new List<String>{"mdimporter"}},
			{"com.apple.dashboard-widget", new List<String>{"wdgt"}},
			{"public.cpio-archive", new List<String>{"cpio"}},
			{"com.pkware.zip-archive", new List<String>{"zip"}},
			{"com.apple.framework", new List<String>{"framework"}},
			{"com.apple.rtfd", new List<String>{"rtfd"}},
			{"com.apple.truetype-datafork-suitcase-font", new List<String>{"dfont", "dfon"}},
			{"public.opentype-font", new List<String>{"otf"}},
			{"public.truetype-ttf-font", new List<String>{"ttf"}},
			{"public.truetype-collection-font", new List<String>{"ttc"}},
			{"com.apple.font-suitcase", new List<String>{"suit"}},
			{"com.adobe.postscript-pfb-font", new List<String>{"pfb"}},
			{"com.adobe.postscript.pfa-font", new List<String>{"pfa"}},
			{"com.apple.colorsync-profile", new List<String>{"icc", "icm", "pf"}},
			{"com.adobe.pdf", new List<String>{"pdf"}},
			{"com.adobe.postscript", new List<String>{"ps"}},
			{"com.adobe.encapsulated-postscript", new List<String>{"eps"}},
			{"com.adobe.photoshop-image", new List<String>{"psd"}},
			{"com.adobe.illustrator.ai-image", new List<String>{"ai"}},
			{"com.compuserve.gif", new List<String>{"gif"}},
			{"com.microsoft.bmp", new List<String>{"bmp"}},
			{"com.microsoft.ico", new List<String>{"ico"}},
			{"com.microsoft.word.doc", new List<String>{"doc"}},
			{"com.microsoft.excel.xls", new List<String>{"xls"}},
			{"com.microsoft.powerpoint.ppt", new List<String>{"ppt"}},
			{"com.microsoft.waveform-audio", new List<String>{"wav", "wave"}},
			{"com.microsoft.advanced-systems-format", new List<String>{"asf"}},
			{"com.microsoft.windows-media-wm", new List<String>{"wm"}},
			{"com.microsoft.windows-media-wmv", new List<String>{"wmv"}},
			{"com.microsoft.windows-media-wmp", new List<String>{"wmp"}},
			{"com.microsoft.windows-media-wma", new List<String>{"wma"}},
			{"com.microsoft.advanced-stream-redirector", new List<String>{"asx"}},
			{"com.microsoft.windows-media-wmx", new List<String>{"wmx"}},
			{"com.microsoft.windows-media-wvx", new List<String>{"wvx"}},
			{"com.microsoft.windows-media-wax", new List<String>{"wax"}},
			{"com.apple.keynote.key", new List<String>{"key"}},
			{"com.apple.keynote.kth", new List<String>{"kth"}},
			{"com.truevision.tga-image", new List<String>{"tga"}},
			{"com.sgi.sgi-image", new List<String>{"sgi"}},
			{"com.ilm.openexr-image", new List<String>{"exr"}},
			{"com.kodak.flashpix.image", new List<String>{"fpx"}},
			{"com.j2.jfx-fax", new List<String>{"jfx"}},
			{"com.js.efx-fax", new List<String>{"efx"}},
			{"com.digidesign.sd2-audio", new List<String>{"sd2"}},
			{"com.real.realmedia", new List<String>{"rm"}},
			{"com.real.realaudio", new List<String>{"ram", "ra"}},
			{"com.real.smil", new List<String>{"smil"}},
			{"com.allume.stuffit-archive", new List<String>{"sit", "sitx"}},
			{"public.image", new List<String>{"jpg", "jpeg", "jp2", "tif", "tiff", "pic", "pct", "pict", "pntg", "png", "xbm", "qif", "qtif", "icns", "psd", "ai", "gif", "bmp", "ico", "tga", "sgi", "exr", "fpx"}},
			{"com.rsa.pkcs-12", new List<String>{"p12", "pfx"}},
			{"public.x509-certificate", new List<String>{"cer", "der", "crt", "pem"}},
			{"com.apple.property-list", new List<String>{"plist"}}
			};
		#endregion // UTIDatabase

		#region methods
		/// <summary>
		/// Empty constructor; the static table is initialized by its field initializer, not here.
		/// </summary>
		public UTIHelper()
			{
			}

		/// <summary>
		/// Returns a list of extensions without leading dots. "pdf" gives a new one-item list
		/// ["pdf"]. "public.jpeg" gives ["jpg","jpeg"]. A dotted string that is not a key, such as
		/// "com.example.unknown", gives null, so callers must check for null before iterating. A
		/// null argument throws NullReferenceException at the Contains call.
		/// </summary>
		public static List<String> GetFileExtensions(String allowedType)
			{
			// The presence of a dot is the only test that separates identifiers from extensions.
			// So "tar.gz" counts as an identifier, finds no key and yields null. An undotted
			// string is never checked against the table, so even an unlisted word like "foo" comes
			// back as ["foo"].
			if (!allowedType.Contains("."))		// must be a file extension
				{
				// A fresh list is built on each call, so the caller owns it and can change it
				// without touching the table. An empty string also has no dot and comes back as
				// [""].
				return new List<String>{allowedType};
				}

			// TryGetValue fills this only when the key exists; otherwise it is left null.
			List<String> extensions;
			// On a hit, the list instance stored in the table is returned itself, not a copy. Any
			// change a caller makes to it, such as adding or reordering entries, is seen by every
			// later lookup of that identifier for the rest of the process.
			return (UTIDatabase.TryGetValue(allowedType, out extensions)) ? extensions : null;
			}
		#endregion // methods
		}
	}

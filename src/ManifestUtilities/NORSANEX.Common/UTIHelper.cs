/*
 * Translates a type identifier into the list of file extensions it covers, where the identifier is
 * either a bare file extension or a reverse-DNS name such as public.png. A single static table
 * maps each name to its extensions, written without the leading dot. GetFileExtensions first
 * decides which kind of input it got by looking for a dot, then either wraps the input or consults
 * the table. The table is built once when the class is first used, and nothing in the class
 * changes it afterwards, so lookups are plain reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NORSANEX.Manifests {
    /// <summary>
    /// Holds only static members and no per-instance data; the shared table below is set up by the
    /// type initializer before GetFileExtensions first runs.
    /// </summary>
    public class UTIHelper {
        /// <summary>
        /// Keyed by identifier with the default case-sensitive string comparer, so public.PNG does
        /// not match public.png. An extension may sit under several keys: aif appears under both
        /// public.aifc-audio and public.aiff-audio, and jpg under both public.jpeg and the union
        /// key public.image. Lookups only go from identifier to extensions, so this overlap never
        /// causes a conflict. Keys must be unique, because the collection initializer calls Add,
        /// which throws on a repeated key; that failure surfaces as a TypeInitializationException
        /// on the first use of the class.
        /// </summary>
        private static Dictionary<string, List<string>> UTIDatabase = new Dictionary<string, List<string>> {
            
            // Text types.
            {"public.plain-text", new List<string>() {"txt", "text"}},
            {"public.rtf", new List<string>() {"rtf"}},
            {"public.html", new List<string>() {"html", "htm"}},
            {"public.xml", new List<string>() {"xml"}},
            
            // Source code types.
            {"public.c-source", new List<string>() {"c"}},
            {"public.objective-c-source", new List<string>() {"m"}},
            {"public.c-plus-plus-source", new List<string>() {"cp", "cpp", "c++", "cc", "cxx"}},
            {"public.objective-c-plus-plus-source", new List<string>() {"mm"}},
            {"public.c-header", new List<string>() {"h"}},
            {"public.c-plus-plus-header", new List<string>() {"hpp", "h++", "hxx"}},
            {"com.sun.java-source", new List<string>() {"java", "jav"}},
            {"public.assembly-source", new List<string>() {"s"}},
            {"com.apple.rez-source", new List<string>() {"r"}},
            
            {"public.mig-source", new List<string>() {"defs", "mig"}},
            {"com.apple.symbol-export", new List<string>() {"exp"}},
            {"com.netscape.javascript-source", new List<string>() {"js", "jscript", "javascript"}},
            
            // Script types.
            {"public.shell-script", new List<string>() {"sh", "command"}},
            {"public.csh-script", new List<string>() {"csh"}},
            {"public.perl-script", new List<string>() {"pl", "pm"}},
            {"public.python-script", new List<string>() {"py"}},
            {"public.ruby-script", new List<string>() {"rb", "rbw"}},
            {"public.php-script", new List<string>() {"php", "php3", "php4", "ph3", "ph4", "phtml"}},
            {"com.sun.java-web-start", new List<string>() {"jnlp"}},
            {"com.apple.applescript.text", new List<string>() {"applescript"}},
            {"com.apple.applescript.script", new List<string>() {"scpt"}},
            
            // Executable and object code types.
            {"public.object-code", new List<string>() {"o"}},
            {"com.microsoft.windows-executable", new List<string>() {"exe"}},
            {"com.microsoft.windows-dynamic-link-library", new List<string>() {"dll"}},
            {"com.sun.java-class", new List<string>() {"class"}},
            {"com.sun.java-archive", new List<string>() {"jar"}},
            {"com.apple.quartz-composer-composition", new List<string>() {"qtz"}},
            
            // Archive types.
            {"org.gnu.gnu-tar-archive", new List<string>() {"gtar"}},
            {"public.tar-archive", new List<string>() {"tar"}},
            {"org.gnu.gnu-zip-archive", new List<string>() {"gz", "gzip"}},
            {"org.gnu.gnu-zip-tar-archive", new List<string>() {"tgz"}},
            {"com.apple.binhex-archive", new List<string>() {"hqx"}},
            {"com.apple.macbinary-archive", new List<string>() {"bin"}},
            
            // Image types.
            {"public.vcard", new List<string>() {"vCrd", "vcf", "vcard"}},
            {"public.jpeg", new List<string>() {"jpg", "jpeg"}},
            {"public.jpeg-2000", new List<string>() {"jp2"}},
            {"public.tiff", new List<string>() {"tif", "tiff"}},
            {"com.apple.pict", new List<string>() {"pic", "pct", "pict"}},
            {"com.apple.macpaint-image", new List<string>() {"pntg"}},
            {"public.png", new List<string>() {"png"}},
            {"public.xbitmap-image", new List<string>() {"xbm"}},
            {"com.apple.quicktime-image", new List<string>() {"qif", "qtif"}},
            {"com.apple.icns", new List<string>() {"icns"}},
            
            // Movie and video types.
            {"com.apple.quicktime-movie", new List<string>() {"mov", "qt"}},
            {"public.avi", new List<string>() {"avi", "vfw"}},
            {"public.mpeg", new List<string>() {"mpg", "mpeg", "m75", "m15"}},
            {"public.mpeg-4", new List<string>() {"mp4"}},
            {"public.3gpp", new List<string>() {"3gp", "3gpp"}},
            {"public.3gpp2", new List<string>() {"3g2", "3gp2"}},
            
            // Audio types.
            {"public.mp3", new List<string>() {"mp3"}},
            {"public.mpeg-4-audio", new List<string>() {"m4a"}},
            {"com.apple.protected-mpeg-4-audio", new List<string>() {"m4p", "m4b"}},
            {"public.ulaw-audio", new List<string>() {"au", "ulw", "snd"}},
            {"public.aifc-audio", new List<string>() {"aifc", "aiff", "aif"}},
            {"public.aiff-audio", new List<string>() {"aiff", "aif"}},
            {"com.apple.coreaudio-format", new List<string>() {"caf"}},
            
            // Bundle types.
            {"com.apple.bundle", new List<string>() {"bundle"}},
            {"com.apple.application-bundle", new List<string>() {"app"}},
            {"com.apple.plugin", new List<string>() {"plugin"}},
            {"com.apple.metadata-importer", new List<string>() {"mdimporter"}},
            {"com.apple.dashboard-widget", new List<string>() {"wdgt"}},
            
            // Mixed Archive types.
            {"public.cpio-archive", new List<string>() {"cpio"}},
            {"com.pkware.zip-archive", new List<string>() {"zip"}},
            
            // Framework types.
            {"com.apple.framework", new List<string>() { "framework" }},
            
            // Rich text format directory types.
            {"com.apple.rtfd", new List<string>() {"rtfd"}},
            
            // Font types.
            {"com.apple.truetype-datafork-suitcase-font", new List<string>() {"dfont", "dfon"}},
            {"public.opentype-font", new List<string>() {"otf"}},
            {"public.truetype-ttf-font", new List<string>() {"ttf"}},
            {"public.truetype-collection-font", new List<string>() {"ttc"}},
            {"com.apple.font-suitcase", new List<string>() {"suit"}},
            {"com.adobe.postscript-pfb-font", new List<string>() {"pfb"}},
            {"com.adobe.postscript.pfa-font", new List<string>() {"pfa"}},
            
            // ColorSync types.
            {"com.apple.colorsync-profile",  new List<string>() {"icc", "icm", "pf"}},
            
            // Imaging types.
            {"com.adobe.pdf", new List<string>() {"pdf"}},
            {"com.adobe.postscript", new List<string>() {"ps"}},
            {"com.adobe.encapsulated-postscript", new List<string>() {"eps"}},
            {"com.adobe.photoshop-image", new List<string>() {"psd"}},
            {"com.adobe.illustrator.ai-image", new List<string>() {"ai"}},
            {"com.compuserve.gif", new List<string>() {"gif"}},
            {"com.microsoft.bmp", new List<string>() {"bmp"}},
            {"com.microsoft.ico", new List<string>() {"ico"}},
            {"com.microsoft.word.doc", new List<string>() {"doc"}},
            {"com.microsoft.excel.xls", new List<string>() {"xls"}},
            {"com.microsoft.powerpoint.ppt", new List<string>() {"ppt"}},
            
            {"com.microsoft.waveform-audio", new List<string>() {"wav", "wave"}},
            // Microsoft Windows media subtypes.
            // See ms-help://MS.MSDNQTR.2005OCT.1033/wmform/platform/windows_media_file_names.htm
            // for a description of the most commonly used Windows media formats.
            {"com.microsoft.advanced-systems-format", new List<string>() {"asf"}},
            {"com.microsoft.windows-media-wm", new List<string>() {"wm"}},
            {"com.microsoft.windows-media-wmv", new List<string>() {"wmv"}},
            {"com.microsoft.windows-media-wmp", new List<string>() {"wmp"}},
            {"com.microsoft.windows-media-wma", new List<string>() {"wma"}},
            {"com.microsoft.advanced-stream-redirector", new List<string>() {"asx"}},
            {"com.microsoft.windows-media-wmx", new List<string>() {"wmx"}},
            {"com.microsoft.windows-media-wvx", new List<string>() {"wvx"}},
            {"com.microsoft.windows-media-wax", new List<string>() {"wax"}},
            
            // Apple Keynote subtypes.
            {"com.apple.keynote.key", new List<string>() {"key"}},
            {"com.apple.keynote.kth", new List<string>() {"kth"}},
            
            // Image and bitmap subtypes.
            {"com.truevision.tga-image", new List<string>() {"tga"}},
            {"com.sgi.sgi-image", new List<string>() {"sgi"}},
            {"com.ilm.openexr-image", new List<string>() {"exr"}},
            {"com.kodak.flashpix.image", new List<string>() {"fpx"}},
            
            // Fax subtypes.
            {"com.j2.jfx-fax", new List<string>() {"jfx"}},
            {"com.js.efx-fax", new List<string>() {"efx"}},
            
            // Audio subtypes.
            {"com.digidesign.sd2-audio", new List<string>() {"sd2"}},
            {"com.real.realmedia", new List<string>() {"rm"}},
            {"com.real.realaudio", new List<string>() {"ram", "ra"}},
            
            // Presentation subtypes.
            {"com.real.smil", new List<string>() {"smil"}},
            {"com.allume.stuffit-archive", new List<string>() {"sit", "sitx"}},
            
            // The "public.image" type is a union of all other image-related types.
            {"public.image", new List<string>() {"jpg", "jpeg", "jp2",
                        "tif", "tiff",
                        "pic", "pct", "pict",
                        "pntg",
                        "png",
                        "xbm",
                        "qif", "qtif",
                        "icns",
                        "psd",
                        "ai",
                        "gif",
                        "bmp", "ico",
                        "tga",
                        "sgi",
                        "exr",
                        "fpx"}},
            {"com.rsa.pkcs-12", new List<string>() {"p12", "pfx"}},
            {"public.x509-certificate", new List<string>() {"cer", "der", "crt", "pem"}},
            {"com.apple.property-list", new List<string>() {"plist" }},
        };

        /// <summary>
        /// Returns the extensions for the given identifier, or null when it is a dotted identifier
        /// missing from the table, so callers must be ready for null. For example, public.jpeg
        /// yields jpg and jpeg, png yields a new list holding just png, and org.example.unknown
        /// yields null. A null argument throws NullReferenceException at the Contains call, before
        /// any lookup happens.
        /// </summary>
        public static List<string> GetFileExtensions(string allowedType) {
            // Any input without a dot is taken to be a file extension already, so it goes back
            // unchanged in a one-element list and the table is never consulted. The dot test also
            // sends multi-part extensions down the other path: tar.gz contains a dot, so it is
            // looked up as an identifier, is not a key, and therefore yields null rather than a
            // list.
            if(!allowedType.Contains(".")) {
                // A fresh list is built on every call here, so the caller owns it and may change
                // it without touching any shared state.
                return new List<string> { allowedType };
            }

            // Declared before the call so TryGetValue can fill it through the out parameter; it is
            // left null when the key is missing.
            List<string> UTIS;
            // Exact-match lookup against the table's keys: a dotted string with stray whitespace
            // or different letter case, such as Public.Jpeg, misses and falls through to the null
            // return below.
            if(UTIDatabase.TryGetValue(allowedType, out UTIS)) {
                // The table's own list instance is returned rather than a copy, so adding to or
                // removing from it changes what every later lookup of that identifier returns; for
                // public.image that list is the whole union of image extensions.
                return UTIS;
            }

            // Null, not an empty list, marks an identifier the table does not know. An empty list
            // never comes back from this method, because every table entry has at least one
            // extension and the wrapped case always holds the input.
            return null;
        }
    }
}

/*
 * Holds static lookup tables shared by the manifest code: platform and category enums, a string
 * identifier per category, and lists of recognised manifest keys. The key lists are split by level
 * (payload versus individual key) and by origin (standard, extended, and third-party markers). It
 * also holds fixed file-extension and domain strings. Every member is a public static field
 * without readonly, so these collections and strings are mutable, and a change made anywhere is
 * seen by every reader.
 */
using System;
using System.Collections.Generic;

namespace NORSANEX.Manifests {
    public class GlobalConstants {

        /// <summary>
        /// Members take the default underlying values 0, 1 and 2 in declaration order, so
        /// reordering them changes any stored integer form.
        /// </summary>
        public enum PossibleSupportedPlatforms {
            macOS,
            iOS,
            tvOS
        }

        /// <summary>
        /// Underlying values are System = 0, Application = 1 and User = 2; every member also needs
        /// an entry in ManifestCategoryIdentifiers below.
        /// </summary>
        public enum ManifestCategory {
            System,
            Application,
            User
        }

        /// <summary>
        /// Maps each ManifestCategory member to its lowercase string; a category added to the enum
        /// without an entry here makes the indexer throw KeyNotFoundException.
        /// </summary>
        public static Dictionary<ManifestCategory, string> ManifestCategoryIdentifiers = new Dictionary<ManifestCategory, string>() {
            [ManifestCategory.System] = "system",
            [ManifestCategory.Application] = "application",
            [ManifestCategory.User] = "user"
        };

        /// <summary>
        /// Keys recognised at the top level of a manifest; pfm_description, pfm_subkeys,
        /// pfm_targets and pfm_title also appear in ApplePFMKeyVocabulary, so a name alone does not
        /// tell which level it belongs to.
        /// </summary>
        public static List<string> ApplePFMPayloadVocabulary = new List<string>() {
            "pfm_description",
            "pfm_title",
            "pfm_format_version",
            "pfm_version",
            "pfm_domain",
            "pfm_subkeys",
            "pfm_targets"
        };

        /// <summary>
        /// Keys recognised inside each key definition of a manifest; Contains on a List scans it
        /// linearly.
        /// </summary>
        public static List<string> ApplePFMKeyVocabulary = new List<string>() {
            "pfm_conditionals",
            "pfm_default",
            "pfm_description",
            "pfm_exclude",
            "pfm_format",
            "pfm_name",
            "pfm_repetition_max",
            "pfm_repetition_min",
            "pfm_require",
            "pfm_range_list",
            "pfm_range_max",
            "pfm_range_min",
            "pfm_subkeys",
            "pfm_targets",
            "pfm_title",
            "pfm_type",

        };

        /// <summary>
        /// Standard configuration-profile payload keys, each with the Payload prefix, kept apart
        /// from the pfm_ vocabularies.
        /// </summary>
        public static List<string> TopLevelKeys = new List<string>() {
            "PayloadOrganization",
            "PayloadDescription",
            "PayloadDisplayName",
            "PayloadUUID",
            "PayloadIdentifier",
            "PayloadVersion",
            "PayloadType"
        };

        /// <summary>
        /// Extended payload-level keys; the last entry uses the pfmx_ prefix instead of the pfm_
        /// prefix shared by the rest, so matching by prefix is no substitute for checking this
        /// list.
        /// </summary>
        public static List<string> iMazingExtendedPFMPayloadVocabulary = new List<string>() {
            "pfm_imazing_sort_priority",
            "pfm_imazing_single_payload",
            "pfm_imazing_file_based_payload",
            "pfm_imazing_payload_file_name_subkey",
            "pfm_imazing_payload_file_data_subkey",
            "pfm_imazing_icon",
            "pfm_imazing_icon_is_template",
            "pfm_imazing_groups",
            "pfm_imazing_groups_order",
            "pfm_imazing_platforms",
            "pfm_imazing_macos_introduction",
            "pfm_imazing_macos_deprecation",
            "pfm_imazing_ios_introduction",
            "pfm_imazing_ios_deprecation",
            "pfm_imazing_tvos_introduction",
            "pfm_imazing_tvos_deprecation",
            "pfm_imazing_category",
            "pfm_imazing_supervision_required",
            "pfm_imazing_last_modification",
            "pfm_imazing_documentation_url",
            "pfm_imazing_note",

            "pfmx_supported_oses"
        };
        /// <summary>
        /// Extended key-level vocabulary; several entries, such as the platform, introduction and
        /// deprecation keys, are shared with the payload-level list above.
        /// </summary>
        public static List<string> iMazingExtendedPFMKeyVocabulary = new List<string>() {
            "pfm_imazing_user_visible",
            "pfm_imazing_user_editable",
            "pfm_imazing_sorting_index",
            "pfm_imazing_control_type",
            "pfm_imazing_default_generate",
            "pfm_imazing_ghost_key",
            "pfm_imazing_pretty_range_list",
            "pfm_imazing_value_placeholder",
            "pfm_imazing_indentation_level",
            "pfm_imazing_allowed_file_extensions",
            "pfm_imazing_allowed_data_signatures",
            "pfm_imazing_supervision_required",
            "pfm_imazing_type_adapter",
            "pfm_imazing_platforms",
            "pfm_imazing_macos_introduction",
            "pfm_imazing_macos_deprecation",
            "pfm_imazing_ios_introduction",
            "pfm_imazing_ios_deprecation",
            "pfm_imazing_tvos_introduction",
            "pfm_imazing_tvos_deprecation",
            "pfm_imazing_supervision_required",
            "pfm_imazing_documentation_url",
            "pfm_imazing_note",
            "pfm_imazing_suggestions",
            "pfmx_supported_oses"
        };

        /// <summary>
        /// Two keys that mark third-party extensions, kept separate from both vocabularies.
        /// </summary>
        public static List<string> ThirdPartyExtendedPFMMarkers = new List<string>() {
            "pfm_unique",
            "pfm_platforms"
        };
        

        /// <summary>
        /// Stored without a leading dot.
        /// </summary>
        public static String PlistFileExtention = "plist";
        
        public static String GeneralConfigurationDomainString = "";
        /// <summary>
        /// This and GeneralConfigurationThirdPartyDomainString hold the same text, but they are
        /// separate fields that can change independently.
        /// </summary>
        public static String GeneralConfigurationFileNameDomainString = "Configuration";
        public static String GeneralConfigurationThirdPartyDomainString = "Configuration";
    }
}

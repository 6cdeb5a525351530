using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;


namespace NORSANEX.Manifests
{
	public class GenericSupport
	{
		private Dictionary<string, int> sortOrder;

		public List<Uri> IconSearchDirectoryUris;
		public bool ScrubThirdPartyPlaceholders;
		public bool HidePayloadTopLevelKeys;

		public List<string> SortOrder
		{
			// Reading always yields null. Only assignment has an effect, and it replaces the
			// lookup table.
			private get => null; // Write-only
			set
			{
				var i = 0;
				var newSortOrder = new Dictionary<string, int>();
				if (value != null)
				{
					foreach (var item in value)
					{
						// Comma-separated names in one entry share a priority. Example: ["a, b",
						// "c"] gives a=0, b=0, c=10. A name repeated later keeps the later value,
						// and null clears all priorities.
						foreach (var subitem in item.Split(','))
						{
							newSortOrder[subitem.Trim()] = i;
						}
						i += 10; // Equal priority domains get the same number. Leaves space for new one.
					}
				}
				sortOrder = newSortOrder;
			}
		}

		public GenericSupport() { }

		/**
		 * Performs operations on the passed in Dictionary Manifest before the supported platform merge in PFMDocument.cs
		 * Api: This function is called by every document regardless of whether a .mobileconfig will eventually be constructed.
		 */
		public void ProcessPreSupportMerge(Dictionary<string, object> manifest, GlobalConstants.ManifestCategory? manifestCategory)
		{
			// Add imazing_category if a category is given and none is set yet.
			if (manifestCategory != null && !manifest.ContainsKey("pfm_imazing_category"))
			{
				manifest["pfm_imazing_category"] = GlobalConstants.ManifestCategoryIdentifiers[manifestCategory.Value];
			}
		}

		/**
		 * Performs operations on the passed in Dictionary Manifest after the supported platform merge in PFMCreatorDocument.cs.
		 * Api: This function is only called by imazing_profile_editor or PFMDomainExpansionDriver.cs for executables for .mobileconfig outputs.
		 */
		public void ProcessPostSupportMerge(Dictionary<string, object> manifest)
		{
			// Without a string pfm_domain, no icon, sort priority, hiding or scrubbing is applied.
			if (!manifest.TryGetValue("pfm_domain", out var domain) || !(domain is string domainString))
			{
				return;
			}

			if (IconSearchDirectoryUris != null)
			{
				var icon = GetIconForDomain(domainString);
				if (icon != null)
				{
					manifest["pfm_imazing_icon"] = icon;
				}
			}

			if (sortOrder != null && sortOrder.TryGetValue(domainString, out var order))
			{
				manifest["pfm_imazing_sort_priority"] = (long)order;
			}

			// Recursively remove "dangerous" placeholders/replace
			if (manifest.TryGetValue("pfm_subkeys", out var subkeys) && subkeys is List<object> subkeysList)
			{
				// The list holds the same dictionary instances as the manifest, so edits below
				// change the manifest itself. Non-dictionary entries are skipped.
				var subkeysDictionaryList = subkeysList.OfType<Dictionary<string, object>>().ToList();
				if (HidePayloadTopLevelKeys && !String.IsNullOrEmpty(domainString))
				{
					// We only hide the top level of payload keys via a new pfm_imazing_user_visible property.
					// Keys below this are considered as of now still valid for use by power users.
					// In the future if we were excluding certain keys at lower levels, this would not be a valid
					// assumption, and we would want to bubble that information up to the top level meaning
					// an applicationDomain property would be required to handle multiple tiers.
					foreach (var subkey in subkeysDictionaryList.Where((subkey) => subkey.ContainsKey("pfm_name") && GlobalConstants.TopLevelKeys.Contains(subkey["pfm_name"])))
					{
						// Only an explicit true keeps a key visible. A missing or non-bool value
						// is overwritten with false.
						var addPropertyExplicitlyToHide = true;
						if (subkey.TryGetValue("pfm_imazing_user_visible", out var userVisible) && userVisible is bool userVisibleBool)
						{
							if (userVisibleBool)
							{
								addPropertyExplicitlyToHide = false;
							}
						}
						if (addPropertyExplicitlyToHide)
						{
							subkey["pfm_imazing_user_visible"] = false;
						}
					}
				}

				// Scrubbing and recursion run even when hiding was skipped for an empty domain.
				ProcessSubkeys(subkeysDictionaryList);
			}
		}

		private void ProcessSubkeys(List<Dictionary<string, object>> keys)
		{
			foreach (var domainKeyDictionary in keys)
			{
				if (ScrubThirdPartyPlaceholders)
				{
					// Remove "dangerous" placeholders/replace
					if (domainKeyDictionary.TryGetValue("pfm_imazing_value_placeholder", out var placeholder) && placeholder is string placeholderString)
					{
						if (placeholderString == "com.github.exampledev.ProfileCreator")
						{
							domainKeyDictionary["pfm_imazing_value_placeholder"] = "com.domainname.applicationname";
						}
						else if (placeholderString == "Y7QFC8672N")
						{
							domainKeyDictionary["pfm_imazing_value_placeholder"] = "A1B2C3D4E5";
						}
					}
				}

				// Recursively loop
				if (domainKeyDictionary.TryGetValue("pfm_subkeys", out var subkeys) && subkeys is List<object> subkeysList)
				{
					ProcessSubkeys(subkeysList.OfType<Dictionary<string, object>>().ToList());
				}
			}
		}

		private byte[] GetIconForDomain(string domain)
		{
			// An empty domain falls back to a general icon name. Otherwise "com.x" looks for
			// "com.x.png".
			var iconFile = (domain.Count() == 0 ? "com.privaza.iMazingProfileEditor.resources.generalmanifesticon" : domain) + ".png";

			var gotPotentialFileUri = false;
			Uri newUri = null;
			// Directories are tried in list order, and the first existing file wins.
			foreach (var searchDirectoryUri in IconSearchDirectoryUris)
			{
				// Relative resolution replaces the last path segment when a search directory URI
				// lacks a trailing slash.
				var potentialFileUri = new Uri(searchDirectoryUri, iconFile);
				if (File.Exists(potentialFileUri.LocalPath))
				{
					gotPotentialFileUri = true;
					newUri = potentialFileUri;
					break;
				}
			}

			if (!gotPotentialFileUri) {
				return null;
			}

			try {
				return File.ReadAllBytes(newUri.LocalPath);
			} catch {
				return null;
			}
		}
	}
}

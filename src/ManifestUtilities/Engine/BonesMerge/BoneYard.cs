/*
 * Reduces a loaded manifest to a tree that keeps only each subkey's pfm_name, its nested
 * pfm_subkeys and any caller-chosen keys. Skeleton loads the manifest and prepares the key set
 * once, then GetSubkeySkeleton and GetSubkeySkeletons call each other down the subkey tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace NORSANEX.Manifests
{
	public class BoneYard
	{
		private BoneYard() { }

		public static Dictionary<string, object> Skeleton(Uri inputUri, HashSet<string> keeping = null)
		{
			// First() throws if LoadManifests yields no manifest for the URI.
			var inputManifest = Utilities.LoadManifests(new List<Uri> { inputUri }).First();
			// The two structural keys are removed because GetSubkeySkeleton handles them itself;
			// left in, the keeping loop would overwrite the rebuilt pfm_subkeys with the full
			// original list. A null keeping stays null, so only names and subkeys survive.
			var keepingBesideName = keeping != null ? new HashSet<string>(keeping.Except(new HashSet<string> { "pfm_name", "pfm_subkeys" })) : null;
			return GetSubkeySkeleton(inputManifest, keepingBesideName);
		}

		private static Dictionary<string, object> GetSubkeySkeleton(Dictionary<string, object> subkey, HashSet<string> keeping)
		{
			var skeleton = new Dictionary<string, object>();

			if (subkey.TryGetValue("pfm_name", out var name) && name is string nameString)
			{
				skeleton["pfm_name"] = nameString;
			}
			if (subkey.TryGetValue("pfm_subkeys", out var subkeys) && subkeys is List<object> subkeysList)
			{
				// Entries that are not dictionaries are dropped from the skeleton's subkey list.
				skeleton["pfm_subkeys"] = GetSubkeySkeletons(subkeysList.OfType<Dictionary<string, object>>().ToList(), keeping);
			}
			if (keeping != null)
			{
				foreach (var key in keeping)
				{
					if (subkey.TryGetValue(key, out var value))
					{
						skeleton[key] = value;
					}
				}
			}

			return skeleton;
		}

		private static List<Dictionary<string, object>> GetSubkeySkeletons(List<Dictionary<string, object>> subkeys, HashSet<string> keeping)
		{
			var skeletons = new List<Dictionary<string, object>>();
			foreach (var subkey in subkeys)
			{
				skeletons.Add(GetSubkeySkeleton(subkey, keeping));
			}
			return skeletons;
		}
	}
}

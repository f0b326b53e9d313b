/*
 * Stores an asset-held array of BrainData and offers static lookups by name, index and reference,
 * each reloading the asset from a Resources folder through Instance.
 */
using UnityEngine;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using BrainBuilder.Unity;
using System;

namespace BrainBuilder.Unity
{
	public class BrainDataRepository : ScriptableObject
	{
		public const string BaseDirectory = "Assets/BrainBuilder";
		public const string Basename = "BrainBuilder_BrainDataRepository";
		public const string Filename = Basename + ".asset";
		public const string Location = BaseDirectory + "/Resources/" + Filename;
		
		public BrainData[] BrainDatas;
		
		public static BrainDataRepository Instance
		{
			// Resources.Load takes a path without extension relative to a Resources folder, so
			// Basename is used rather than Location.
			get { return (BrainDataRepository) Resources.Load(Basename, typeof(BrainDataRepository)); }
		}
		
		public static IEnumerable<string> Names
		{
			get { return Instance.BrainDatas.Where(bd => bd != null).Select(bd => bd.name); }
		}
		
		public static BrainData ByName(string name)
		{
			// Null slots are skipped, and with duplicate names the first match wins.
			return Instance.BrainDatas.FirstOrDefault(bd => bd != null && bd.name == name);
		}
		
		public static BrainData ByIndex(int index)
		{
			// Indexes the raw array, null slots included, matching IndexOf; out-of-range indexes
			// throw.
			return Instance.BrainDatas[index];
		}

		public static int IndexOf(BrainData brainData)
		{
			return Array.IndexOf(Instance.BrainDatas, brainData);
		}
	}
}

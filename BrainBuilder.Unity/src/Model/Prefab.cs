using System;
using System.Linq;
using BrainBuilder.Common;
using BrainBuilder.Common.Data;
using BrainBuilder.Unity.Interfaces;
using BrainBuilder.Unity.Storage;
using BrainBuilder.Unity.Macros;
using UnityEngine;

namespace BrainBuilder.Unity.Model
{
	/// <summary>
	/// Prefabs are custom predicates created with "Add prefab" in the prefab builder.
	/// </summary>
	[Serializable]
	public class Prefab : ICustomBrainItem
	{
		/// <summary>
		/// See: <see cref="Name"/>
		/// </summary>
		[SerializeField]
		private string _name;
		
		/// <summary>
		/// See <see cref="ArgTypes"/>
		/// </summary>
		[SerializeField]
		private string[] _argTypes;
		
		/// <summary>
		/// See <see cref="ArgNames"/>
		/// </summary>
		[SerializeField]
		private string[] _argNames;
		
		/// <summary>
		/// The names of the folders the prefab is sorted into.
		/// </summary>
		[SerializeField]
		private string[] _folderNames;
		
		/// <summary>
		/// The serialized default arguments.
		/// </summary>
		[SerializeField]
		private string[] _defaultArgs;
		
		/// <summary>
		/// The documentation of the prefab.
		/// </summary>
		[SerializeField]
		private string _documentation;
		
		/// <summary>
		/// See <see cref="Kind"/>
		/// </summary>
		[SerializeField]
		private PrefabKind _kind;
		
		/// <summary>
		/// Creates an empty prefab.
		/// </summary>
		public Prefab()
		{
		}
		
		/// <summary>
		/// The PropertyDidChange event indicates that a property was mutated.
		/// </summary>
		public static readonly EventSource<Prefab, string> PropertyDidChange = new EventSource<Prefab, string>();
		
		/// <summary>
		/// Gets or sets the name of the prefab.
		/// </summary>
		public string Name
		{
			get{
				// Reading Name can change it. When there are arguments and the name has no '%',
				// the setter runs and fires PropertyDidChange.
				this.AddParamsToName();
				return _name;
			}
			set{
				if (_name == value) return;
				_name = value;
				OnPropertyDidChange("Name");
			}
		}
		
		/// <summary>
		/// Gets or sets the list of arguments that are expected as input to this Prefab.
		/// </summary>
		public System.Type[] ArgTypes
		{
			get{
				// Each read builds a new array, and _argTypes must not be null.
				return _argTypes.Select(name => TypeSerializer.Deserialize(name)).ToArray();
			}
			set{
				// Stored as serialized names so that Unity can serialize the field.
				_argTypes = value.Select(type => TypeSerializer.Serialize(type)).ToArray();
				OnPropertyDidChange("ArgTypes");
			}
		}
		
		/// <summary>
		/// Argument placeholders.
		/// </summary>
		public string[] ArgNames
		{
			get
			{
				// Names are rebuilt from the types when they are missing or the count no longer
				// matches, which drops any custom names.
				if (_argNames == null || _argNames.Length != _argTypes.Length) {
					this.InitArgNames();
				}
				
				// Returns a copy, so changes to it do not affect the stored names. Use SetArgName
				// to change a name.
				return _argNames.ToArray();
			}
		}
		
		/// <summary>
		/// The kind of the prefab, which determines whether the prefab can and should be materialized as a GameObject or Brain group.
		/// </summary>
		public PrefabKind Kind
		{
			get
			{
				return _kind;
			}
		}
		
		/// <summary>
		/// Sets the argument name for the argument with the specified index.
		/// </summary>
		public void SetArgName(int index, string name)
		{
			// index must be within the current names array. This writes directly without checking
			// the count against the types.
			_argNames[index] = name;
			OnPropertyDidChange("ArgNames");
		}
		
		/// <summary>
		/// Is triggered by all public mutators (properties, methods) that cause changes to the prefab.
		/// </summary>
		private void OnPropertyDidChange(string property)
		{
			PropertyDidChange.Emit(this, property);
		}
		
		private void InitArgNames()
		{
			// Uses the same placeholders as the expression builder. For example, two arguments of
			// one type give name, name1.
			_argNames = SlotMacroParticle.ArgumentPlaceholders(ArgTypes).Select(p => p.FlattenedString()).ToArray();
		}
		
		private void AddParamsToName()
		{
			// A "%1" means the parameters have already been added, which keeps this from running
			// twice; the materializer tells stored names apart the same way.
			if (ArgTypes.Length == 0 || _name.IndexOf("%1") != -1) {
				return;
			}
			
			// For example, 2 arguments give "%1,%2", so "Jump" becomes "Jump(%1,%2)".
			var argNames = string.Join(",", Enumerable.Range(1, ArgTypes.Length).Select(i => "%" + i).ToArray());
			Name = _name.Replace("%", "%%") + "(" + argNames + ")";
		}
	}
}

using System;
using BrainBuilder.Common;
using BrainBuilder.Common.Data;
using UnityEngine;

namespace BrainBuilder.Unity.Model
{
	/// <summary>
	/// Slot on a GameObject.
	/// </summary>
	[Serializable]
	public class GameObjectSlot
	{
		/// <summary>
		/// See: <see cref="Name"/>
		/// </summary>
		[SerializeField]
		private string _name;
		
		/// <summary>
		/// See: <see cref="Type"/>
		/// </summary>
		[SerializeField]
		private string _type;
		
		/// <summary>
		/// The names of the folders the slot is sorted into.
		/// </summary>
		[SerializeField]
		private string[] _folderNames;
		
		/// <summary>
		/// The documentation of the slot.
		/// </summary>
		[SerializeField]
		private string _documentation;
		
		/// <summary>
		/// The serialized default value that should be materialized on PrimitiveValue'
		/// </summary>
		[SerializeField]
		private string _serializedDefaultValue;
		
		/// <summary>
		/// Creates a new empty GameObjectSlot.
		/// </summary>
		public GameObjectSlot()
		{
		}
		
		/// <summary>
		/// The PropertyDidChange event indicates that a property was mutated.
		/// </summary>
		public static readonly EventSource<GameObjectSlot, string> PropertyDidChange = new EventSource<GameObjectSlot, string>();
		
		/// <summary>
		/// The name of the slot that is used when visualizing the brain.
		/// </summary>
		public string Name
		{
			get{ return _name; }
			set{
				// An unchanged value raises no event.
				if (_name == value) return;
				_name = value;
				OnPropertyDidChange("Name");
			}
		}
		
		/// <summary>
		/// The CLR type of the slot.
		/// </summary>
		public System.Type Type
		{
			get{
				// An empty stored type defaults to GameObject, and that default is written back
				// into the field.
				if (string.IsNullOrEmpty(_type)) {
					_type = TypeSerializer.Serialize(typeof(GameObject));
				}
				return TypeSerializer.Deserialize(_type);
			}
		}
		
		public object GetDefaultValue()
		{
			// The default is rebuilt from its string form on each call, using the slot's current
			// Type.
			return PrimitiveValue.Materialize(this.Type, this._serializedDefaultValue);
		}
		
		/// <summary>
		/// Is triggered by all public mutators (properties, methods) that cause changes to the custom slot.
		/// </summary>
		private void OnPropertyDidChange(string property)
		{
			PropertyDidChange.Emit(this, property);
		}
	}
}

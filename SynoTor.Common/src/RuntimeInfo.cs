/*
 * Runtime state holding the constants, sets, an evaluator, the environment, a fresh EventQueue and
 * a tick clock.
 */
using System;
using SynoTor.Common.Data;

namespace SynoTor.Common {
	public class RuntimeInfo {
		public readonly Constant[] Constants;
		public readonly IConstantEvaluator ConstantEvaluator;
		public readonly Data.Set[] Sets;
		public readonly IEnvironment Environment;
		public readonly EventQueue EventQueue;

		private float _currentTick = -1f;
		
		public RuntimeInfo(Constant[] constants, IConstantEvaluator constantEvaluator, Data.Set[] sets, IEnvironment environment) {
			this.Constants = constants;
			this.Environment = environment;
			this.Sets = sets;
			this.ConstantEvaluator = constantEvaluator;
			this.EventQueue = new EventQueue();
		}

		public float CurrentTick {
			get { return this._currentTick; }
			set {
				// Each set moves the old value into LastTick, so setting 0.5 and then 1 leaves
				// LastTick at 0.5. Before the first set, CurrentTick is -1 and LastTick is 0.
				this.LastTick = this._currentTick;
				this._currentTick = value;
			}
		}

		public float LastTick {
			private set;
			get;
		}
	}
}

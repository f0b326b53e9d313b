/*
 * Gives the common layout code label widths and fixed box sizes, measuring text with a bold
 * GUIStyle of font size 12.
 */
using System;

using BrainBuilder.Common;

using UnityEngine;

namespace BrainBuilder.Unity {
    public class UnityLayoutManager : ILayoutManager {
        private readonly GUIStyle _style;

        public UnityLayoutManager() {
            _style = new GUIStyle() {
                fontSize = 12,
                fontStyle = FontStyle.Bold
            };
        }

        internal static void Init() {
            LayoutManager.SetManager(new UnityLayoutManager());
        }

        public float WidthOfLabel(string str) {
            return _style.CalcSize(new GUIContent(SpacesMovedFirst(str))).x;
        }

        public float OuterPadding {
            get { return 26; }
        }

        public float BoxHeight {
            get { return 32; }
        }

        /// <summary>
        /// Moves trailing spaces to the front without changing the length, so "ab  " becomes "  ab"
        /// before it is measured.
        /// </summary>
        private string SpacesMovedFirst(string str) {
            return str.TrimEnd(new [] {' '}).PadLeft(str.Length);
        }
    }
}

/*
 * Installs the Unity layout manager and points the factories of five shared visitor bases at their
 * Unity subclasses, so common code that builds those visitors gets ones that also visit the Unity
 * macro particles.
 */
using UnityEngine;

namespace BrainBuilder.Unity {
    using BrainBuilder.Common;
    using BrainBuilder.Common.Data;
    using BrainBuilder.Common.Storage;

    public static class UnityIntegration {
        public static void Init() {
            UnityLayoutManager.Init();
            BrainBuilder.Unity.Visitors.UnityTypeConstraintVisitor.Init();
            BrainBuilder.Unity.Visitors.UnityLiteralDefinitionVisitor.Init();
            BrainBuilder.Unity.Visitors.UnityDeepCopyParticleVisitor.Init();
            BrainBuilder.Unity.Visitors.UnityParticleSerializerVisitor.Init();
            BrainBuilder.Unity.Visitors.UnityLayoutVisitor.Init();
        }
    }
}

/*
 * Describes a fixed catalogue of Unity MonoBehaviour message callbacks as plain data, where each
 * entry pairs the callback's name with a documentation key and the argument types it receives. The
 * constructor only stores the three values. The static AllEvents array builds every entry once,
 * during type initialization, so consumers read the list rather than create events. Entries are
 * grouped by kind: lifecycle and update, mouse, physics and collision, visibility, enable and
 * destroy, rendering, gizmos, application state and networking.
 */
using System;
using UnityEngine;

namespace BrainBuilder.Unity.Model
{
	/// <summary>
	/// Instances carry no behaviour and Equals is not overridden, so two entries built with the
	/// same name are still distinct objects.
	/// </summary>
	public class UnityGameEvent
	{
    /// <summary>
    /// Bare callback method name as Unity spells it, e.g. "OnTriggerEnter", with no parentheses or
    /// parameters.
    /// </summary>
    public readonly string Name;
    /// <summary>
    /// Full signature written as Namespace.Type.Method(ParamType paramName, ...), using CLR type
    /// names such as System.Single for float and System.Int32 for int; parameterless callbacks end
    /// in "()".
    /// </summary>
    public readonly string DocumentationKey;
    /// <summary>
    /// Parameter types in signature order, one element per parameter named in DocumentationKey;
    /// e.g. OnRenderImage gives two RenderTexture entries, source then destination, and
    /// parameterless callbacks use an empty array rather than null.
    /// </summary>
    public readonly Type[] ArgTypes;

    /// <summary>
    /// Stores the arguments as given, with no copying or validation, so a null argTypes or a key
    /// that disagrees with it is kept as is.
    /// </summary>
    public UnityGameEvent(string name, string documentationKey, Type[] argTypes)
    {
      Name = name;
      DocumentationKey = documentationKey;
      ArgTypes = argTypes;
    }

    /// <summary>
    /// Consumers see entries in this order. Keep each entry's ArgTypes in step with the parameter
    /// list in its key by writing both from the same signature; e.g. OnCollisionEnter takes one
    /// Collision named collisionInfo, so its array holds typeof(Collision) alone.
    /// </summary>
    public static readonly UnityGameEvent[] AllEvents = new UnityGameEvent[] {
      new UnityGameEvent("Start", "UnityEngine.MonoBehaviour.Start()", new Type[]{}),
      new UnityGameEvent("LateUpdate", "UnityEngine.MonoBehaviour.LateUpdate()", new Type[]{}),
      new UnityGameEvent("FixedUpdate", "UnityEngine.MonoBehaviour.FixedUpdate()", new Type[]{}),

      new UnityGameEvent("OnMouseEnter", "UnityEngine.MonoBehaviour.OnMouseEnter()", new Type[]{}),
      new UnityGameEvent("OnMouseOver", "UnityEngine.MonoBehaviour.OnMouseOver()", new Type[]{}),
      new UnityGameEvent("OnMouseExit", "UnityEngine.MonoBehaviour.OnMouseExit()", new Type[]{}),
      new UnityGameEvent("OnMouseDown", "UnityEngine.MonoBehaviour.OnMouseDown()", new Type[]{}),
      new UnityGameEvent("OnMouseUp", "UnityEngine.MonoBehaviour.OnMouseUp()", new Type[]{}),
      new UnityGameEvent("OnMouseUpAsButton", "UnityEngine.MonoBehaviour.OnMouseUpAsButton()", new Type[]{}),
      new UnityGameEvent("OnMouseDrag", "UnityEngine.MonoBehaviour.OnMouseDrag()", new Type[]{}),

      new UnityGameEvent("OnTriggerEnter", "UnityEngine.MonoBehaviour.OnTriggerEnter(UnityEngine.Collider other)", new Type[]{typeof(Collider)}),
      new UnityGameEvent("OnTriggerExit", "UnityEngine.MonoBehaviour.OnTriggerExit(UnityEngine.Collider other)", new Type[]{typeof(Collider)}),
      new UnityGameEvent("OnTriggerStay", "UnityEngine.MonoBehaviour.OnTriggerStay(UnityEngine.Collider other)", new Type[]{typeof(Collider)}),
      new UnityGameEvent("OnCollisionEnter", "UnityEngine.MonoBehaviour.OnCollisionEnter(UnityEngine.Collision collisionInfo)", new Type[]{typeof(Collision)}),
      new UnityGameEvent("OnCollisionExit", "UnityEngine.MonoBehaviour.OnCollisionExit(UnityEngine.Collision collisionInfo)", new Type[]{typeof(Collision)}),
      new UnityGameEvent("OnCollisionStay", "UnityEngine.MonoBehaviour.OnCollisionStay(UnityEngine.Collision collisionInfo)", new Type[]{typeof(Collision)}),
      new UnityGameEvent("OnControllerColliderHit", "UnityEngine.MonoBehaviour.OnControllerColliderHit(UnityEngine.ControllerColliderHit hit)", new Type[]{typeof(ControllerColliderHit)}),
      new UnityGameEvent("OnJointBreak", "UnityEngine.MonoBehaviour.OnJointBreak(System.Single breakForce)", new Type[]{typeof(float)}),
      new UnityGameEvent("OnParticleCollision", "UnityEngine.MonoBehaviour.OnParticleCollision(UnityEngine.GameObject other)", new Type[]{typeof(GameObject)}),
      
      new UnityGameEvent("OnBecameVisible", "UnityEngine.MonoBehaviour.OnBecameVisible()", new Type[]{}),
      new UnityGameEvent("OnBecameInvisible", "UnityEngine.MonoBehaviour.OnBecameInvisible()", new Type[]{}),
      
      new UnityGameEvent("OnLevelWasLoaded", "UnityEngine.MonoBehaviour.OnLevelWasLoaded(System.Int32 level)", new Type[]{typeof(int)}),
      new UnityGameEvent("OnEnable", "UnityEngine.MonoBehaviour.OnEnable()", new Type[]{}),
      new UnityGameEvent("OnDisable", "UnityEngine.MonoBehaviour.OnDisable()", new Type[]{}),
      new UnityGameEvent("OnDestroy", "UnityEngine.MonoBehaviour.OnDestroy()", new Type[]{}),
      
      new UnityGameEvent("OnPreCull", "UnityEngine.MonoBehaviour.OnPreCull()", new Type[]{}),
      new UnityGameEvent("OnPreRender", "UnityEngine.MonoBehaviour.OnPreRender()", new Type[]{}),
      new UnityGameEvent("OnPostRender", "UnityEngine.MonoBehaviour.OnPostRender()", new Type[]{}),
      new UnityGameEvent("OnRenderObject", "UnityEngine.MonoBehaviour.OnRenderObject()", new Type[]{}),
      new UnityGameEvent("OnWillRenderObject", "UnityEngine.MonoBehaviour.OnWillRenderObject()", new Type[]{}),
      new UnityGameEvent("OnGUI", "UnityEngine.MonoBehaviour.OnGUI()", new Type[]{}),
      new UnityGameEvent("OnRenderImage", "UnityEngine.MonoBehaviour.OnRenderImage(UnityEngine.RenderTexture source, UnityEngine.RenderTexture destination)", new Type[]{typeof(RenderTexture),typeof(RenderTexture)}),
      
      new UnityGameEvent("OnDrawGizmosSelected", "UnityEngine.MonoBehaviour.OnDrawGizmosSelected()", new Type[]{}),
      new UnityGameEvent("OnDrawGizmos", "UnityEngine.MonoBehaviour.OnDrawGizmos()", new Type[]{}),
      
      new UnityGameEvent("OnApplicationPause", "UnityEngine.MonoBehaviour.OnApplicationPause(System.Boolean pause)", new Type[]{typeof(bool)}),
      new UnityGameEvent("OnApplicationFocus", "UnityEngine.MonoBehaviour.OnApplicationFocus(System.Boolean focus)", new Type[]{typeof(bool)}),
      new UnityGameEvent("OnApplicationQuit", "UnityEngine.MonoBehaviour.OnApplicationQuit()", new Type[]{}),
      
      new UnityGameEvent("OnPlayerConnected", "UnityEngine.MonoBehaviour.OnPlayerConnected(UnityEngine.NetworkPlayer player)", new Type[]{typeof(NetworkPlayer)}),
      new UnityGameEvent("OnServerInitialized", "UnityEngine.MonoBehaviour.OnServerInitialized()", new Type[]{}),
      new UnityGameEvent("OnConnectedToServer", "UnityEngine.MonoBehaviour.OnConnectedToServer()", new Type[]{}),
      new UnityGameEvent("OnPlayerDisconnected", "UnityEngine.MonoBehaviour.OnPlayerDisconnected(UnityEngine.NetworkPlayer player)", new Type[]{typeof(NetworkPlayer)}),
      new UnityGameEvent("OnDisconnectedFromServer", "UnityEngine.MonoBehaviour.OnDisconnectedFromServer(UnityEngine.NetworkDisconnection mode)", new Type[]{typeof(NetworkDisconnection)}),
      new UnityGameEvent("OnFailedToConnect", "UnityEngine.MonoBehaviour.OnFailedToConnect(UnityEngine.NetworkConnectionError error)", new Type[]{typeof(NetworkConnectionError)}),
      new UnityGameEvent("OnFailedToConnectToMasterServer", "UnityEngine.MonoBehaviour.OnFailedToConnectToMasterServer(UnityEngine.NetworkConnectionError error)", new Type[]{typeof(NetworkConnectionError)}),

      new UnityGameEvent("OnMasterServerEvent", "UnityEngine.MonoBehaviour.OnMasterServerEvent(UnityEngine.MasterServerEvent msEvent)", new Type[]{typeof(MasterServerEvent)}),
      new UnityGameEvent("OnNetworkInstantiate", "UnityEngine.MonoBehaviour.OnNetworkInstantiate(UnityEngine.NetworkMessageInfo info)", new Type[]{typeof(NetworkMessageInfo)}),
      new UnityGameEvent("OnSerializeNetworkView", "UnityEngine.MonoBehaviour.OnSerializeNetworkView(UnityEngine.BitStream stream, UnityEngine.NetworkMessageInfo info)", new Type[]{typeof(BitStream),typeof(NetworkMessageInfo)}),
    };
	}
}

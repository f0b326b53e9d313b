/*
 * Declares what a compiled brain answers to: one method per Unity engine message, each taking a
 * RuntimeInfo and the GameObject the brain runs on, plus whatever arguments Unity passes with that
 * message. The set follows the MonoBehaviour callbacks, from per-frame updates and input through
 * physics, rendering and application state to the legacy networking messages.
 */
using UnityEngine;
using SynoTor.Common;

namespace BrainBuilder.Unity
{

public interface ICompiledBrain
{
    bool Update(RuntimeInfo info, GameObject @this);

    bool LateUpdate(RuntimeInfo info, GameObject @this);

    bool FixedUpdate(RuntimeInfo info, GameObject @this);

    bool Start(RuntimeInfo info, GameObject @this);

    /// <summary>
    /// The mouse methods take nothing beyond the host, as Unity's own OnMouse messages carry no
    /// arguments.
    /// </summary>
    bool OnMouseEnter(RuntimeInfo info, GameObject @this);

    bool OnMouseOver(RuntimeInfo info, GameObject @this);

    bool OnMouseExit(RuntimeInfo info, GameObject @this);

    bool OnMouseDown(RuntimeInfo info, GameObject @this);

    bool OnMouseUp(RuntimeInfo info, GameObject @this);

    bool OnMouseUpAsButton(RuntimeInfo info, GameObject @this);

    bool OnMouseDrag(RuntimeInfo info, GameObject @this);

    /// <summary>
    /// Trigger methods get the other Collider; the collision methods below get a Collision with its
    /// contact data.
    /// </summary>
    bool OnTriggerEnter(RuntimeInfo info, GameObject @this, Collider c);

    bool OnTriggerExit(RuntimeInfo info, GameObject @this, Collider c);

    bool OnTriggerStay(RuntimeInfo info, GameObject @this, Collider c);

    bool OnCollisionEnter(RuntimeInfo info, GameObject @this, Collision c);

    bool OnCollisionExit(RuntimeInfo info, GameObject @this, Collision c);

    bool OnCollisionStay(RuntimeInfo info, GameObject @this, Collision c);

    /// <summary>
    /// Unity sends this to objects moved by a CharacterController when they hit a collider.
    /// </summary>
    bool OnControllerColliderHit(RuntimeInfo info, GameObject @this, ControllerColliderHit h);

    bool OnJointBreak(RuntimeInfo info, GameObject @this, float f);

    bool OnParticleCollision(RuntimeInfo info, GameObject @this, GameObject o);

    bool OnBecameVisible(RuntimeInfo info, GameObject @this);

    bool OnBecameInvisible(RuntimeInfo info, GameObject @this);

    bool OnLevelWasLoaded(RuntimeInfo info, GameObject @this, int l);

    bool OnEnable(RuntimeInfo info, GameObject @this);

    bool OnDisable(RuntimeInfo info, GameObject @this);

    bool OnDestroy(RuntimeInfo info, GameObject @this);

    /// <summary>
    /// These hooks follow camera and object rendering stages; OnRenderImage gets the source and
    /// destination textures.
    /// </summary>
    bool OnPreCull(RuntimeInfo info, GameObject @this);

    bool OnPreRender(RuntimeInfo info, GameObject @this);

    bool OnPostRender(RuntimeInfo info, GameObject @this);

    bool OnRenderObject(RuntimeInfo info, GameObject @this);

    bool OnWillRenderObject(RuntimeInfo info, GameObject @this);

    bool OnGUI(RuntimeInfo info, GameObject @this);

    bool OnRenderImage(RuntimeInfo info, GameObject @this, RenderTexture s, RenderTexture d);

    bool OnDrawGizmosSelected(RuntimeInfo info, GameObject @this);

    bool OnDrawGizmos(RuntimeInfo info, GameObject @this);

    /// <summary>
    /// b is the paused state for OnApplicationPause and the focus state for OnApplicationFocus.
    /// </summary>
    bool OnApplicationPause(RuntimeInfo info, GameObject @this, bool b);

    bool OnApplicationFocus(RuntimeInfo info, GameObject @this, bool b);

    bool OnApplicationQuit(RuntimeInfo info, GameObject @this);

    /// <summary>
    /// From here on the methods mirror Unity's legacy networking messages, using NetworkPlayer,
    /// NetworkMessageInfo and BitStream.
    /// </summary>
    bool OnPlayerConnected(RuntimeInfo info, GameObject @this, NetworkPlayer p);

    bool OnServerInitialized(RuntimeInfo info, GameObject @this);

    bool OnConnectedToServer(RuntimeInfo info, GameObject @this);

    bool OnPlayerDisconnected(RuntimeInfo info, GameObject @this, NetworkPlayer p);

    bool OnDisconnectedFromServer(RuntimeInfo info, GameObject @this, NetworkDisconnection i);

    bool OnFailedToConnect(RuntimeInfo info, GameObject @this, NetworkConnectionError i);

    bool OnFailedToConnectToMasterServer(RuntimeInfo info, GameObject @this, NetworkConnectionError i);

    bool OnMasterServerEvent(RuntimeInfo info, GameObject @this, MasterServerEvent i);

    bool OnNetworkInstantiate(RuntimeInfo info, GameObject @this, NetworkMessageInfo i);

    /// <summary>
    /// The BitStream carries the state being written or read for a synchronised network view.
    /// </summary>
    bool OnSerializeNetworkView(RuntimeInfo info, GameObject @this, BitStream b, NetworkMessageInfo i);
}

}

/*
 * Moves a unit each fixed step from its velocity and drag. MyFixedUpdate turns velocity into a
 * flat displacement and, when the step is longer than the unit's radius, sphere-casts along it.
 * The move stops at the nearest hit that isn't the unit's own collider. It then moves the
 * rigidbody to the result and decays velocity by drag.
 */
using UnityEngine;

public class MovementController : SolvaraMonoBehaviour
{
    [SerializeField]
    private UnitEntity _parent;

    [SerializeField]
    private LayerMask _raycastLayer;

    private float _drag;

    private Vector3 _velocity;
    public Vector3 velocity { get { return _velocity; } set { _velocity = value; } }

    public float drag { get { return _drag; } set { _drag = value; } }

    public void MyFixedUpdate()
    {
        if (!this.enabled) return;

        var displacement = _velocity*Time.fixedDeltaTime;
        displacement.z = 0f;

        var targetPos = transform.position;

        // A zero step gives a zero distance and an undefined direction, but that case is under the
        // radius, so the direction is not used.
        var dinstance = displacement.magnitude;
        Vector3 direction = displacement / dinstance;

        // Short steps skip the cast, since a move under one radius is taken as unable to pass
        // through anything.
        if(dinstance > _parent.Radius)
        {
            var hits = Physics.SphereCastAll (_parent.transform.position, _parent.Radius, direction, dinstance, _raycastLayer);

            if(hits != null && hits.Length > 0)
            {
                // The cast returns its hits in no set order, so they are sorted nearest first.
                System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                for(int i = 0; i < hits.Length; ++i)
                {
                    if(hits[i].collider == _parent.ColliderCast) continue;

					// Moves by the hit distance along the step, bringing the sphere up to touching
					// the obstacle; if the only hits are the unit's own collider, the unit stays
					// put.
					targetPos += direction * hits [i].distance;
                    
                    break;
                }      
            }
            else{
                targetPos += displacement;
            }
        }
        else
        {
            targetPos += displacement;
        }
            
		_parent.rigidbody.MovePosition(targetPos);

        // Linear drag: with drag 5 and a 0.02 s step, velocity keeps 1 - 0.1 = 90% each step; the
        // clamp stops a large drag from reversing it.
        var factor = Mathf.Clamp01(1f-_drag*Time.fixedDeltaTime);

        _velocity *= factor;

    }
}

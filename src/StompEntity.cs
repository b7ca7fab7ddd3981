/*
 * ExplosionEntity variant whose Init sets the collider radius, tints glow and wave particles by
 * the originator's element, emits VisualIntensity wave particles and starts the inherited
 * activation coroutine.
 */
using UnityEngine;


public class StompEntity : ExplosionEntity {

    public override void Init(UnitEntity originator, float radius) {
        _originator = originator;

        _sphereCollider.radius = radius;

        if (_glowPS != null) {
            _glowPS.startColor = SolvaraColor.ElementColor2[(int)_originator.AssignedUnitData.Elem];
            // Uses the glow system as ParticleSys when none is assigned.
            if (ParticleSys == null) ParticleSys = _glowPS;
        }
        if (_wavePS != null) {
            _wavePS.startColor = SolvaraColor.ElementColor2[(int)_originator.AssignedUnitData.Elem];
            _wavePS.Emit(VisualIntensity);
        }

        CoreGameFixedUpdateController.Instance.AddFixedEnumerator(ActivateCoroutine());
    }

}

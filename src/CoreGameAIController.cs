/*
 * Plays a turn for team 2 without player input. It first picks which team 2 units fire their
 * special skills and plays those skills one after another. It then moves the drag arrow through a
 * few random targets while ProcessBestMoveCoroutine runs alongside it, sampling one random
 * direction per frame and keeping the best score from ComputeMove. The two coroutines share the
 * _highestScore* fields and the _searchBestMove flag. AimingCoroutine eases the arrow toward the
 * best move stored when its wiggles end, clears the flag to stop the search, and launches the
 * attack move.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class CoreGameAIController : SolvaraMonoSingleton<CoreGameAIController> {

    ///////////////////////////////////////
    // Variables
    ///////////////////////////////////////
    #region Variables

    [SerializeField]
    private LayerMask _coreGameEntityLayer;
    
    /// <summary>
    /// Both generators are seeded with the same Setup.RandomSeed. _directionRand drives wiggle
    /// timing and power and the angles the search samples. _ssRand drives the skill choices and
    /// Shuffle. The start arrow and wiggle directions use UnityEngine.Random instead.
    /// </summary>
    private UnityRandom _directionRand;
    private UnityRandom _ssRand;

    /// <summary>
    /// Set before AimingCoroutine starts and cleared once the arrow reaches its final target.
    /// ProcessBestMoveCoroutine loops only while this is true, so clearing it ends the search on
    /// its next frame.
    /// </summary>
    private bool _searchBestMove;
    /// <summary>
    /// Best sample so far, written by ProcessBestMoveCoroutine and read by AimingCoroutine. The
    /// search resets the score to int.MinValue, so its first sample always becomes the stored best.
    /// </summary>
    private int _highestScoreMove = -1;
    private float _highestScorePower;
    private Vector2 _highestScoreDirection = Vector2.zero;

    /// <summary>
    /// A set, so a unit added by several chain rules in one pass still appears once.
    /// ComputeScoreForDeposit also reads it while the search runs.
    /// </summary>
    private HashSet<UserUnit> _ssToActivate = new HashSet<UserUnit>();

    /// <summary>
    /// Deposits already scored in the current ComputeMove trace, so a deposit hit by several casts
    /// counts once.
    /// </summary>
    private List<DepositEntity> _depositsHit = new List<DepositEntity>(3);

    #endregion

    ///////////////////////////////////////
    // Start Functions
    ///////////////////////////////////////
    #region Start Functions

    public void ProcessCurPlayerTurn()
    {
        // When the current unit is inactive, no coroutine starts and the turn gets no aim or
        // attack from here.
        if (!CoreGameManager.Instance.CurActivePlayerUnit.IsActive) {
            return;
        }
        
        // Created lazily on the first turn and kept afterward, so later turns continue the same
        // random sequence rather than restarting it.
        if (_directionRand == null) {
            _directionRand = new UnityRandom(CoreGameManager.Setup.RandomSeed);
        }
        
        if (_ssRand == null) {
            _ssRand = new UnityRandom(CoreGameManager.Setup.RandomSeed);
        }
        
        _searchBestMove = true;
        StartCoroutine(AimingCoroutine());
    }
    
    #endregion
    
    ///////////////////////////////////////
    // Enumerators
    ///////////////////////////////////////
    #region Enumerators

    private IEnumerator AimingCoroutine()
    {
        yield return new WaitForSeconds(0.6f);
        
        // Process SS
        float curHPPercent = (float)CoreGameManager.Instance.Team2CurHP / (float)CoreGameManager.Instance.Team2MaxHP;

        // Drops the previous turn's choices before this turn's picks are made.
        _ssToActivate.Clear();
        
        // Process SS
        for (int i = 0; i < CoreGameManager.Instance.Team2PlayerUnits.Count; i++)
        {
            var unit = CoreGameManager.Instance.Team2PlayerUnits[i];
            if (unit == null) {
                continue;
            }
            
            // Only a unit whose skill is ready can lead a pick. A partner whose skill is not yet
            // ready can still affect the lead's decision below.
            if (unit.SpecialSkillTurnsBeforeUsable <= 0)
            {
                float highestChainChance = 0f;
                
                // Low-HP trigger with a fresh threshold per unit between 0.25 and 0.5. At 30% HP,
                // for example, the unit is added whenever the draw exceeds 0.3, which happens
                // about 80% of the time.
                if (curHPPercent < _ssRand.Range(0.25f, 0.5f)) {
                    _ssToActivate.Add(unit);
                }

                for (int j = 0; j < CoreGameManager.Instance.Team2PlayerUnits.Count; j++)
                {
                    var chainUnit = CoreGameManager.Instance.Team2PlayerUnits[j];
                    if (chainUnit == null) {
                        continue;
                    }

                    if (chainUnit == unit) {
                        continue;
                    }
                    
                    // Partners are considered only if their cooldown is within a random bound
                    // drawn from _ssRand between 2 and 6. A partner inside the bound but still
                    // cooling down raises highestChainChance yet cannot be added.
                    if (chainUnit.SpecialSkillTurnsBeforeUsable > _ssRand.Range(2, 6)) {
                        continue;
                    }
                    
                    float chance = ChainSkillChance(unit.SSSkillBase.SkillTypes, chainUnit.SSSkillBase.SkillTypes);

                    highestChainChance = Mathf.Max(chance, highestChainChance);

                    if (chance > 0f)
                    {
                        // If the partner is already picked, the lead joins it. If the lead is
                        // already picked and the partner is ready, the partner joins. Otherwise
                        // both are added when a roll falls below the chain chance and the partner
                        // is ready.
                        if (_ssToActivate.Contains(chainUnit)) {
                            _ssToActivate.Add(unit);
                        }
                        else if (_ssToActivate.Contains(unit) && chainUnit.SpecialSkillTurnsBeforeUsable <= 0) {
                            _ssToActivate.Add(chainUnit);
                        }
                        else if (_ssRand.Range(0f, 1f) < chance && chainUnit.SpecialSkillTurnsBeforeUsable <= 0) {
                            _ssToActivate.Add(unit);
                            _ssToActivate.Add(chainUnit);
                        }
                    }
                }
                
                // A ready unit with no compatible partner within the cooldown bound always fires
                // its skill.
                if (highestChainChance <= 0f) {
                    _ssToActivate.Add(unit);
                }
            }
        }

        // Yielding on the nested coroutine makes every chosen skill finish before aiming starts.
        if (_ssToActivate.Count > 0) {
            yield return StartCoroutine(ActivateSSCorutine(_ssToActivate));
        }
        
        // Not yielded, so the search runs in parallel with the arrow movement below and refines
        // the best move every frame until _searchBestMove is cleared.
        StartCoroutine(ProcessBestMoveCoroutine());
        
        var userUnit = CoreGameManager.Instance.CurActivePlayerUnit;
        
        float curPower = 0f;
        float curTargetPower = 0f;
        
        Vector2 curDir = Random.insideUnitCircle;
        Vector2 curTargetDirection = Random.insideUnitCircle;
        
        float angleChangeWaitTime = 0f;
        float powerRateOfChange = 0f;
        float dirRateOfChange = 0f;

        // Do some initial fiddling around
        float lastChangeAngleTime = 0f;
        int curAngleChangeTimes = 0;
        // Number of wiggle targets the arrow visits before it settles on the best move.
        int totalAngleChangeTimes = _directionRand.Range(2, 4);
        
        while (curAngleChangeTimes < totalAngleChangeTimes)
        {
            curAngleChangeTimes++;
            
            lastChangeAngleTime = Time.realtimeSinceStartup;
            
            curTargetDirection = Random.insideUnitCircle;

            // The first wiggle's power is at least MIN_LENGTH_OF_PULL. Later wiggles may drop to
            // zero.
            if (curAngleChangeTimes <= 1)
            {
                curTargetPower = _directionRand.Range(CoreGameInputController.MIN_LENGTH_OF_PULL, CoreGameInputController.MAX_LENGTH_OF_PULL);
            }
            else
            {
                curTargetPower = _directionRand.Range(0f, CoreGameInputController.MAX_LENGTH_OF_PULL);
            }
            
            powerRateOfChange = _directionRand.Range(3.0f, 7.0f);
            dirRateOfChange = _directionRand.Range(1.5f, 4.0f);
            angleChangeWaitTime = _directionRand.Range(0.3f, 0.6f);

            // Each wiggle lasts 0.3 to 0.6 real seconds. Lerp with deltaTime times a rate eases
            // the arrow exponentially toward the target. Normalizing keeps curDir at unit length,
            // so the arrow length equals curPower.
            while (Time.realtimeSinceStartup - lastChangeAngleTime < angleChangeWaitTime)
            {
                curPower = Mathf.Lerp(curPower, curTargetPower, Time.deltaTime * powerRateOfChange);
                curDir = Vector2.Lerp(curDir, curTargetDirection, Time.deltaTime * dirRateOfChange).normalized;

                SolvaraMonoSingleton<CoreGameInputController>.Instance.AIDragArrow(curDir * curPower);

                yield return null;
            }
        }
        
        
        lastChangeAngleTime = Time.realtimeSinceStartup;
        
        // Takes the best move found up to this moment. Samples found later are still stored but no
        // longer change the target.
        curTargetDirection = _highestScoreDirection.normalized;
        curTargetPower = _highestScorePower;
        
        powerRateOfChange = _directionRand.Range(5.0f, 8.0f);
        dirRateOfChange = _directionRand.Range(3.0f, 4.0f);

        // Keeps easing until the angle is within 0.0175 radians, about one degree, and the power
        // is within 0.1 of the target.
        while (Mathf.Abs(Mathf.Atan2(curTargetDirection.y, curTargetDirection.x) - Mathf.Atan2(curDir.y, curDir.x)) > 0.0175f || Mathf.Abs(curTargetPower - curPower) > 0.1f)
        {
            curPower = Mathf.Lerp(curPower, curTargetPower, Time.deltaTime * powerRateOfChange);
            curDir = Vector2.Lerp(curDir, curTargetDirection, Time.deltaTime * dirRateOfChange).normalized;

            SolvaraMonoSingleton<CoreGameInputController>.Instance.AIDragArrow(curDir * curPower);

            yield return null;
        }
        
        _searchBestMove = false;
        
        // Snaps to the exact target so the launched move matches the scored move, not the eased
        // approximation.
        curPower = curTargetPower;
        curDir = curTargetDirection;
        
        SolvaraMonoSingleton<CoreGameInputController>.Instance.AttackMovePlayerUnit(userUnit, curDir * curPower);
    }

    /// <summary>
    /// Plays the chosen skills strictly one at a time. The shuffle randomizes the starting order,
    /// and the sort then moves units with any buff type to the front and units with Attack or Heal
    /// to the back.
    /// </summary>
    private IEnumerator ActivateSSCorutine(HashSet<UserUnit> ssToActivateHashSet)
    {
        var ssToActivate = new List<UserUnit>(ssToActivateHashSet);
        
        Shuffle(ssToActivate);
        
        // Buffs first, attacks and heals last
        ssToActivate.Sort((x, y) =>
        {
            // The Attack/Heal test comes first, so a unit holding both Attack and AttackBuff sorts
            // after a unit with only a buff. Buff presence breaks ties only when neither or both
            // hold Attack or Heal.
            if (ContainsType(x.SSSkillBase.SkillTypes, SSSkillType.Attack, SSSkillType.Heal) && !ContainsType(y.SSSkillBase.SkillTypes, SSSkillType.Attack, SSSkillType.Heal)) {
                return 1;
            }
            else if (ContainsType(y.SSSkillBase.SkillTypes, SSSkillType.Attack, SSSkillType.Heal) && !ContainsType(x.SSSkillBase.SkillTypes, SSSkillType.Attack, SSSkillType.Heal)) {
                return -1;
            }
            else if (ContainsType(y.SSSkillBase.SkillTypes, SSSkillType.AttackBuff, SSSkillType.DefBuff, SSSkillType.RecBuff, SSSkillType.SpdBuff) && !ContainsType(x.SSSkillBase.SkillTypes, SSSkillType.AttackBuff, SSSkillType.DefBuff, SSSkillType.RecBuff, SSSkillType.SpdBuff)) {
                return 1;
            }
            else if (ContainsType(x.SSSkillBase.SkillTypes, SSSkillType.AttackBuff, SSSkillType.DefBuff, SSSkillType.RecBuff, SSSkillType.SpdBuff) && !ContainsType(y.SSSkillBase.SkillTypes, SSSkillType.AttackBuff, SSSkillType.DefBuff, SSSkillType.RecBuff, SSSkillType.SpdBuff)) {
                return -1;
            }
            
            return 0;
        });

        for (int i = 0; i < ssToActivate.Count; i++)
        {
            // After each activation the enemy panel refreshes, a fixed 2.4 seconds pass, and the
            // loop waits until the skill reports inactive, so the next skill never overlaps it.
            ssToActivate[i].ActivateSpecialSkill();
            SolvaraMonoSingleton<EnemyStatusPanel>.Instance.UpdateForNewTurn();

            yield return new WaitForSeconds(2.4f);

            while (ssToActivate[i].SSSkillBase.IsActive) {
                yield return null;
            }
        }
    }
    
    /// <summary>
    /// Each frame it samples one random angle and rotates Vector3.up about the z axis, so 90
    /// degrees gives (-1, 0). It keeps the sample only when its score is strictly higher, so ties
    /// keep the earlier direction. It then redraws the current best path.
    /// </summary>
    private IEnumerator ProcessBestMoveCoroutine()
    {
        var userUnit = CoreGameManager.Instance.CurActivePlayerUnit;
        _highestScoreMove = int.MinValue;
        _highestScoreDirection = Vector2.zero;
        
        while (_searchBestMove)
        {
            float testAngle = _directionRand.Range(0f, 360f);
            Vector3 testDirection = Quaternion.AngleAxis(testAngle, Vector3.forward) * Vector3.up;
            
            int score;
            float power;
            ComputeMove(userUnit, testDirection, out score, out power);
            
            if (score > _highestScoreMove)
            {
                _highestScoreMove = score;
                _highestScoreDirection = testDirection;
                _highestScorePower = power;
            }
            
            DrawMove(userUnit, _highestScoreDirection);
            
            yield return null;
        }
    }
    
    #endregion
    
    ///////////////////////////////////////
    // Custom Functions
    ///////////////////////////////////////
    #region Custom Functions
    
    #region Aiming

    private void ComputeMove(UserUnit playerUnit, Vector2 direction, out int score, out float power, bool drawMove = false)
    {
        // Simulates a launch by chaining sphere casts. The travel budget is TotalSpd times
        // ATTACK_MOVE_SPD_TO_VEL_MULTIPLER, floored. Walls subtract 10 and bounce. Each ally adds
        // 100 once. Each counted enemy contact adds 30, and deposits add their own score. Power is
        // always MAX_LENGTH_OF_PULL.
        int totalSpd = playerUnit.TotalSpd;
        Vector2 curPosition = playerUnit.transform.position;
        float radius = playerUnit.ColliderSphere.radius;
        int myTeamIndex = playerUnit.TeamIndex;
        bool isFlying = playerUnit.StatusControl.Parameters.FlyingStack > 0;
        
        score = 0;
        
        power = CoreGameInputController.MAX_LENGTH_OF_PULL;
        float dist = 0f;
        int iteration = 0;

        int attackMoveSpdToVel = Mathf.FloorToInt(totalSpd * UserUnit.ATTACK_MOVE_SPD_TO_VEL_MULTIPLER);
        // One flag per unit of the mover's team, indexed by UnitIdx, so each ally scores only on
        // its first contact in a trace.
        bool[] unitsHit = new bool[CoreGameManager.Instance.GetUnitsFromTeam(playerUnit.TeamIndex).Length];
        
        _depositsHit.Clear();
        
        // Ends when the summed hit distances reach the budget or after 15 casts. Every bounce also
        // shrinks the budget.
        while (dist < attackMoveSpdToVel && iteration < 15)
        {
            // Each cast starts from the last bounce point along the current direction. A Vector2
            // direction becomes a Vector3 with z set to 0.
            RaycastHit[] hits = Physics.SphereCastAll(curPosition, radius, direction, 10000f, _coreGameEntityLayer);
            iteration++;
            
            // Sorted nearest first so hits are handled in the order the path meets them.
            System.Array.Sort(hits, (x, y) =>
            {
                return x.distance.CompareTo(y.distance);
            });

            for (int i = 0; i < hits.Length; i++)
            {
                if (dist > attackMoveSpdToVel) {
                    break;
                }

                var userUnitHit = CoreGameManager.Instance.GetColliderPlayerUnit(hits[i].collider);

                if (userUnitHit == null)
                {
                    var wallEntity = GameField.Instance.GetColliderWallEntity(hits[i].collider);
                    
                    if (wallEntity != null)
                    {
                        score -= 10;
                        
                        // Sliding collision
                        bool didChangeDir = false;

                        // A wall bounce flips the direction component that moves against the
                        // wall's PushAxis. With PushAxis (1,0) and direction (-0.6, 0.8), x
                        // becomes 0.6. If no component is flipped, the wall costs only the penalty
                        // and the scan continues.
                        if (wallEntity.PushAxis.x != 0f && Mathf.Sign(direction.x) != Mathf.Sign(wallEntity.PushAxis.x)) {
                            direction.x *= -1f;
                            didChangeDir = true;
                        }
                        else if (wallEntity.PushAxis.y != 0f && System.Math.Sign(direction.y) != Mathf.Sign(wallEntity.PushAxis.y)) {
                            direction.y *= -1f;
                            didChangeDir = true;
                        }
                        
                        if (didChangeDir)
                        {
                            if (Debug.isDebugBuild && drawMove) {
                                Debug.DrawLine(curPosition, hits[i].point + (Vector3)wallEntity.PushAxis * radius, Color.red, 1f);
                            }
                            
                            // The next cast starts one radius off the contact point along
                            // PushAxis, and the wall shrinks the budget by 10%, so 1000 becomes
                            // 900.
                            curPosition = hits[i].point;
                            curPosition += wallEntity.PushAxis * radius;
                            dist += hits[i].distance;
                            attackMoveSpdToVel = Mathf.RoundToInt(attackMoveSpdToVel * 0.9f);
                            break;
                        }
                    }
                    else
                    {
                        var deposit = CoreGameManager.Instance.GetColliderDepositEntity(hits[i].collider);

                        // A deposit is scored with the distance travelled before this cast's
                        // segment, not the hit's own distance.
                        if (deposit != null && !_depositsHit.Contains(deposit))
                        {
                            _depositsHit.Add(deposit);
                            score += ComputeScoreForDeposit(deposit, dist);
                        }
                    }
                }
                else if (userUnitHit.TeamIndex == myTeamIndex)
                {
                    if (!unitsHit[userUnitHit.UnitIdx])
                    {
                        // Hit an ally
                        score += 100;
                        unitsHit[userUnitHit.UnitIdx] = true;
                    }
                }
                else if (userUnitHit.TeamIndex != myTeamIndex)
                {
                    // Hit an enemy
                    Vector2 extents = (Vector2)userUnitHit.collider.bounds.extents;

                    // Offset from the enemy's centre to the contact point. Subtracting the
                    // collider extents decides whether the side or the top/bottom face was hit.
                    // With extents (1,1) and offset (1.2, 0.3), 0.2 beats -0.7, so it counts as a
                    // side hit.
                    Vector3 dir = hits[i].point - userUnitHit.transform.position;
                
                    // Sliding collision
                    bool didChangeDir = false;

                    // Flying movers count every enemy they touch and keep scanning the same hit
                    // list without recasting. Grounded movers count an enemy only when they bounce
                    // off it.
                    if (isFlying)
                    {
                        didChangeDir = true;
                    }
                    else if (Mathf.Abs(dir.x) - extents.x > Mathf.Abs(dir.y) - extents.y)
                    {
                        if (dir.x > 0f && direction.x < 0f || dir.x < 0f && direction.x > 0f) {
                            direction.x *= -1f;
                            didChangeDir = true;
                        }
                    }
                    else
                    {
                        if (dir.y > 0f && direction.y < 0f || dir.y < 0f && direction.y > 0f) {
                            direction.y *= -1f;
                            didChangeDir = true;
                        }
                    }
                    
                    if (didChangeDir)
                    {
                        if (Debug.isDebugBuild && drawMove) {
                            Debug.DrawLine(curPosition, dir.normalized * playerUnit.Radius + hits[i].point, Color.yellow, 1f);
                        }
                        
                        score += 30;
                        dist += hits[i].distance;
                        
                        if (!isFlying)
                        {
                            // A grounded bounce restarts one Radius outside the contact point and
                            // keeps 70% of the budget. A flying hit keeps 80%.
                            curPosition = dir.normalized * playerUnit.Radius + hits[i].point;
                            attackMoveSpdToVel = Mathf.RoundToInt(attackMoveSpdToVel * 0.7f);
                        }
                        else
                        {
                            attackMoveSpdToVel = Mathf.RoundToInt(attackMoveSpdToVel * 0.8f);
                        }

                        // Only flying prefers to keep hitting
                        if (!isFlying) {
                            break;
                        }
                    }
                }
                
                // When the last sorted hit is handled without breaking, the trace ends with the
                // score it has reached.
                if (i == hits.Length - 1) {
                    // Reaching the end of the hit list
                    return;
                }
            }
        }
    }
    
    /// <summary>
    /// Heal deposits score 0 when team 2's total attack doubled exceeds team 1's HP, when team 2
    /// has over 1.25 times team 1's HP, or when any skill is queued. Otherwise the heal fraction
    /// maps onto 20..100. For example, total Rec 500, max HP 5000 and a 20% heal give 0.02, and
    /// Lerp(20, 100, 0.1) is 28. Speed deposits rise from -25 with distance travelled, so at 2000
    /// the score is 6, capped at 100 from 8000 on.
    /// </summary>
    private int ComputeScoreForDeposit(DepositEntity deposit, float dist)
    {
        var healDeposit = deposit as HealDeposit;
        
        if (healDeposit)
        {
            int totalEnemyAtk = 0;
            
            for (int i = 0; i < CoreGameManager.Instance.Team2PlayerUnits.Count; i++)
            {
                if (CoreGameManager.Instance.Team2PlayerUnits[i] == null) {
                    continue;
                }

                totalEnemyAtk += CoreGameManager.Instance.Team2PlayerUnits[i].TotalAtk;
            }

            // Don't pick up anything if my team has low HP and the enemy team is much stronger
            if (totalEnemyAtk * 2 > CoreGameManager.Instance.Team1CurHP) {
                return 0;
            }

            // Keep up with the player if he is way out there
            if (CoreGameManager.Instance.Team2CurHP > CoreGameManager.Instance.Team1CurHP * 1.25f) {
                return 0;
            }
            
            // No healing if have SS ready
            if (_ssToActivate.Count > 0)
            {
                UserUnit[] ssToActivateArray = new UserUnit[_ssToActivate.Count];
                _ssToActivate.CopyTo(ssToActivateArray);

                for (int i = 0; i < ssToActivateArray.Length; i++) {
                    if (ContainsType(ssToActivateArray[i].SSSkillBase.SkillTypes, SSSkillType.Attack, SSSkillType.AttackBuff, SSSkillType.AttackDebuff)) {
                        return 0;
                    }
                }

                return 0;
            }
            
            int curTeamRec = 0;
            
            for (int i = 0; i < CoreGameManager.Instance.Team2PlayerUnits.Count; i++)
            {
                if (CoreGameManager.Instance.Team2PlayerUnits[i] == null) {
                    continue;
                }

                curTeamRec += CoreGameManager.Instance.Team2PlayerUnits[i].TotalRec;
            }
            
            float healAmount = (float)curTeamRec / (float)CoreGameManager.Instance.Team2MaxHP * (healDeposit.PercentHeal / 100f);
            return Mathf.RoundToInt(Mathf.Lerp(20f, 100f, healAmount / 0.20f));
        }
        
        var atkDeposit = deposit as AttackBonusDeposit;

        if (atkDeposit)
        {
            if (dist < 2000.0f) {
                return 75;
            }
            else {
                return 0;
            }
        }
        
        var defDeposit = deposit as DefenseBonusDeposit;
        
        if (defDeposit)
        {
            return 75;
        }
        
        var spdDeposit = deposit as SpeedBonusDeposit;
        
        if (spdDeposit)
        {
            return Mathf.RoundToInt(Mathf.Lerp(-25.0f, 100.0f, dist / 8000f));
        }
        
        return 0;
    }
    
    #endregion
    
    #region Drawing to Screen
    
    /// <summary>
    /// Reruns ComputeMove with drawMove set, so debug builds draw red wall and yellow enemy bounce
    /// lines for one second. The score and power are discarded.
    /// </summary>
    private void DrawMove(UserUnit playerUnit, Vector2 direction)
    {
        int score;
        float power;
        ComputeMove(playerUnit, direction, out score, out power, true);
    }
    
    #endregion
    
    #region Skills
    
    /// <summary>
    /// Adds a weight for each rule where A's types pair with B's types, dividing each weight by
    /// NumTypes of B. If B's value is 4, for example, an Attack pairing adds 0.5/3. A B of 0
    /// matches no rule, so its zero count is never divided by.
    /// </summary>
    private float ChainSkillChance(SSSkillType skillATypes, SSSkillType skillBTypes)
    {
        float chance = 0f;
        int skillBTypesCount = NumTypes(skillBTypes);
        
        if (ContainsType(skillATypes, SSSkillType.Attack) && ContainsType(skillBTypes, SSSkillType.Attack, SSSkillType.AttackBuff, SSSkillType.SpdBuff, SSSkillType.DefBuff)) {
            chance += (0.5f / skillBTypesCount);
        }

        if (ContainsType(skillATypes, SSSkillType.AttackBuff) && ContainsType(skillBTypes, SSSkillType.Attack, SSSkillType.AttackBuff, SSSkillType.SpdBuff, SSSkillType.DefBuff)) {
            chance += (0.5f / skillBTypesCount);
        }

        if (ContainsType(skillATypes, SSSkillType.SpdBuff) && ContainsType(skillBTypes, SSSkillType.Attack, SSSkillType.AttackBuff, SSSkillType.SpdBuff, SSSkillType.DefBuff)) {
            chance += (0.5f / skillBTypesCount);
        }

        if (ContainsType(skillATypes, SSSkillType.DefBuff) && ContainsType(skillBTypes, SSSkillType.DefBuff, SSSkillType.AttackDebuff)) {
            chance += (0.25f / skillBTypesCount);
        }

        if (ContainsType(skillATypes, SSSkillType.RecBuff) && ContainsType(skillBTypes, SSSkillType.Heal)) {
            chance += (1.0f / skillBTypesCount);
        }

        if (ContainsType(skillATypes, SSSkillType.Heal) && ContainsType(skillBTypes, SSSkillType.RecBuff)) {
            chance += (1f / skillBTypesCount);
        }

        if (ContainsType(skillATypes, SSSkillType.AttackDebuff) && ContainsType(skillBTypes, SSSkillType.AttackDebuff, SSSkillType.SpdDebuff)) {
            chance += (0.25f / skillBTypesCount);
        }

        if (ContainsType(skillATypes, SSSkillType.SpdDebuff) && ContainsType(skillBTypes, SSSkillType.AttackDebuff, SSSkillType.SpdDebuff)) {
            chance += (0.25f / skillBTypesCount);
        }

        if (ContainsType(skillATypes, SSSkillType.DefDebuff) && ContainsType(skillBTypes, SSSkillType.AttackBuff, SSSkillType.SpdBuff, SSSkillType.DefBuff)) {
            chance += (0.25f / skillBTypesCount);
        }

        return chance;
    }
    
    /// <summary>
    /// Returns the bit length of the value, meaning how many halvings it takes to reach 0. For
    /// example, 6 goes to 3, then 1, then 0, so it returns 3. Zero or negative values return 0.
    /// </summary>
    private int NumTypes(SSSkillType type)
    {
        int typeAsInt = (int)type;
        int numTypes = 0;
        
        while (typeAsInt > 0)
        {
            typeAsInt /= 2;
            numTypes++;
        }
        
        return numTypes;
    }

    /// <summary>
    /// Treats the enum as bit flags and returns true when any listed type shares a bit with types.
    /// An empty list returns false.
    /// </summary>
    private bool ContainsType(SSSkillType types, params SSSkillType[] orTypes)
    {
        for (int i = 0; i < orTypes.Length; i++)
        {
            if (((int)types & (int)orTypes[i]) > 0) {
                return true;
            }
        }
        
        return false;
    }

    private bool ContainLowHpCastType(SSSkillType types)
    {
        // True when the types include any of Heal, DefBuff, AttackDebuff, SpdDebuff or Attack.
        return ContainsType(types, SSSkillType.Heal, SSSkillType.DefBuff, SSSkillType.AttackDebuff, SSSkillType.SpdDebuff, SSSkillType.Attack);
    }
    
    #endregion
    
    #region Generics
    
    /// <summary>
    /// Fisher–Yates shuffle driven by _ssRand, so it needs ProcessCurPlayerTurn to have created
    /// that generator. Lists with 0 or 1 items stay unchanged.
    /// </summary>
    public void Shuffle<T>(IList<T> list)
    {
        int n = list.Count;
        
        while (n > 1) {
            n--;
            
            var k = _ssRand.Range(0, n + 1);
            
            T value = list[k];
            list[k] = list[n];
            list[n] = value;
        }
    }

    #endregion
    
    #endregion
}

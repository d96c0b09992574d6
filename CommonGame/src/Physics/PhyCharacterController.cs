/*
 * Moves a capsule character through a PhyScene one tick at a time by sweeping its Body and sliding
 * along whatever it hits. Update turns WishDirection and LookRotation into a horizontal wish
 * vector. FullWalkMove then applies half the gravity, an optional jump, and friction plus ground
 * movement or air movement, classifies the new footing, and applies the other half of the gravity.
 * Every sweep goes through ConvexCast, which leaves its result in the shared localTraceInfo for
 * the caller to read right away. Position is the foot point and transformPosition the capsule
 * centre, kept half the height apart by offsetVector.
 */
using System;
using System.Collections.Generic;
using BEPUutilities;
using ES.Constraints;

namespace Common.Game.Physics
{
    public class PhyCharacterController
    {
        /// <summary>
        /// Multiplier on ground and air acceleration. CategorizePosition resets it each tick and
        /// lowers it to SlopeFriction on steep or missing ground, so its value shapes the next
        /// tick.
        /// </summary>
        private float surfaceFriction = 1f;
        private float stepSize = 0.4f;
        private float jumpHeight = 0.4f;
        /// <summary>
        /// Upward speed a jump adds; only the JumpHeight setter computes it, so it reflects
        /// whatever Gravity was when JumpHeight was last set.
        /// </summary>
        private float jumpSpeed = 0.4f;
        /// <summary>
        /// Step length in seconds used by every movement formula; Update replaces it with dt.
        /// </summary>
        private float tickTime = 1 / 60f;

        public PCapsule Body { get; private set; }

        private float height;

        /// <summary>
        /// Setting the height shifts the centre by the change in half height so Position stays put;
        /// for example, going from 2 to 1 moves offsetVector from (0,1,0) to (0,0.5,0) and lowers
        /// transformPosition by 0.5.
        /// </summary>
        public float Height
        {
            get { return height; }
            set
            {
                Vector3 v = new Vector3(0f, value * 0.5f, 0f);
                transformPosition += v - offsetVector;
                offsetVector = v;
                height = value;
                // Body must already exist here, which is why the constructor creates it before
                // assigning Height.
                Body.HalfHeight = height * 0.5f;
            }
        }

        public PhyScene        PhyScene { get; set; }

        /// <summary>
        /// Result of the latest ConvexCast, overwritten by every call; on a miss its normal keeps
        /// the old value, so callers read normal only after a hit.
        /// </summary>
        private TraceInfo      localTraceInfo      = new TraceInfo();
        /// <summary>
        /// Normals hit in a row without progress during TryPlayerMove, at most maxPlanes of them.
        /// </summary>
        private Vector3[]      planes              = new Vector3[maxPlanes];

        /// <summary>
        /// Half extents (radius, half height, radius) set once by the constructor; the Height
        /// setter leaves it unchanged.
        /// </summary>
        public Vector3         size;

        private const int      maxPlanes           = 4;
        private const float    tolerance           = 0.001f;

        // Input
        public bool            IsOnGround          { get; set; }
        public bool            Jump                { get; set; }
        public Vector2         WishDirection       { get; set; }
        public Quaternion      LookRotation        { get; set; }

        // Output
        public Vector3         Position
        {
            get { return transformPosition - offsetVector; }
            set { transformPosition = value + offsetVector; }
        }
        public Vector3         BodyPosition
        {
            get { return transformPosition; }
        }
        public Vector3         velocity;
        /// <summary>
        /// Set by a jump so CategorizePosition ignores ground contact while rising; cleared on
        /// touching ground while not rising, or when falling with nothing below.
        /// </summary>
        private bool           jumpFlag;

        private Quaternion     orientation         = Quaternion.Identity;

        private Vector3        transformPosition;
        /// <summary>
        /// World-space horizontal wish vector that Update builds from WishDirection, the look
        /// rotation and the per-direction speeds.
        /// </summary>
        private Vector3        horizontalMovement;
        private Vector3        frameVelocity;
        private Vector3        wishDir;

        // Temporary helpvariables
        private RayHit         localRayHit;
        /// <summary>
        /// Vertical sweep vectors sized by the StepSize setter: up by one step, down by 1.15 steps.
        /// </summary>
        private Vector3        upVector;
        private Vector3        downVector;
        private Vector3        offsetVector;

        /// <summary>
        /// Scratch list of raw hits reused by ConvexCast and cleared at the start of each call.
        /// </summary>
        private List<RayHit>   hitCollection       = new List<RayHit>(16);

        // Properties
        public float Gravity { get; set; }
        public float Friction { get; set; }
        /// <summary>
        /// Multiplies horizontal velocity after every ground or air acceleration; at the
        /// constructor's value of 1 it has no effect.
        /// </summary>
        public float SpeedDamping;
        public float Acceleration { get; set; }
        public float SlopeFriction { get; set; }
        public float StepSize
        {
            get { return stepSize; }
            set
            {
                // For example, StepSize 1 gives upVector.Y 1 and downVector.Y -1.15, so a ground
                // snap reaches a little below a step.
                upVector.Y = value;
                downVector.Y = -value * 1.15f;
                stepSize = value;
            }
        }

        public float JumpHeight
        {
            get { return jumpHeight; }
            set
            {
                jumpHeight = value;
                // sqrt(2 g h) reaches height h under gravity g; with Gravity 9.81 and JumpHeight 1
                // it is about 4.43.
                jumpSpeed = (float)Math.Sqrt(2 * Gravity * JumpHeight);
            }
        }

        public float ForwardSpeed { get; set; }
        public float SideSpeed { get; set; }
        public float BackwardSpeed { get; set; }

        public float StopSpeed { get; set; }
        /// <summary>
        /// Ground speed cap, recomputed in WalkMove as the larger of ForwardSpeed and SideSpeed;
        /// BackwardSpeed plays no part.
        /// </summary>
        private float MaxSpeed;
        /// <summary>
        /// Caps the per-tick speed gain in AirAccelerate, not the target air speed.
        /// </summary>
        public float AirMaxSpeed { get; set; }


        // Ouput
        public float StepOffset { get; set; }
        /// <summary>
        /// Nonzero only on a landing tick, when CategorizePosition finds walkable ground while not
        /// grounded, and then holds the downward speed carried into that tick.
        /// </summary>
        public float FallSpeed { get; set; }

        public bool FixedSpeed { get; set; }
        public bool Enabled { get; set; }

        // Character controller
        public PhyCharacterController(PhyScene phyScene, Vector3 position, float height, float radius, bool enableMovement = false)
        {
            // Every default is 1 except Gravity; Enabled starts false, so Update only syncs the
            // body until movement is switched on.
            PhyScene = phyScene;

            Gravity = 9.81f;
            Enabled = enableMovement;
            Acceleration = 1f;
            Friction = 1f;
            StopSpeed = 1f;

            ForwardSpeed = 1f;
            SideSpeed = 1f;
            // Computed from the speeds just assigned, so later speed changes do not update it.
            SpeedDamping = (float)Math.Max(ForwardSpeed, SideSpeed);
            StepSize = 1f;
            MaxSpeed = 1f;
            AirMaxSpeed = 1f;

            // Assigned after Gravity, because the setter derives jumpSpeed from the current
            // Gravity.
            JumpHeight = 1f;

            SlopeFriction = 1f;

            // Offset and centre are set before Body exists; the Height assignment below then finds
            // no change and leaves transformPosition alone.
            offsetVector = new Vector3(0f, height * 0.5f, 0f);
            transformPosition = position + offsetVector;
            Body = new PCapsule(height * 0.5f, radius);
            size = new Vector3(radius, height * 0.5f, radius);
            Height = height;

            IsOnGround = false;
        }

        public void Update(float dt)
        {
            if (!Enabled)
            {
                // Update position of physics body
                Body.RefreshBoxBrush(ref transformPosition);
                return;
            }

            tickTime = dt;

            // Use the rotated backward axis as the facing and drop its vertical part, so looking
            // up or down does not tilt the walking plane.
            Vector3 s = Quaternion.Transform(Vector3.Backward, LookRotation);
            s.Normalize();
            Vector3 r = Vector3.Down;

            Vector3 fwd = new Vector3(s.X, 0, s.Z);
            Vector3 rt;

            // Crossing down with the flat facing gives the horizontal side axis.
            Vector3.Cross(ref r, ref fwd, out rt);

            fwd.Normalize();
            rt.Normalize();

            // Positive Y scales by ForwardSpeed, otherwise by BackwardSpeed; for example,
            // WishDirection (0.5,-1) with BackwardSpeed 0.5 and SideSpeed 1 gives -0.5 along the
            // facing plus 0.5 along the side axis.
            float v = WishDirection.Y > 0 ? WishDirection.Y * ForwardSpeed : WishDirection.Y * BackwardSpeed;
            Vector3.Multiply(ref fwd, v, out horizontalMovement);

            Vector3 dest;
            Vector3.Multiply(ref rt, WishDirection.X * SideSpeed, out dest);
            Vector3.Add(ref dest, ref horizontalMovement, out horizontalMovement);

            FullWalkMove();

            // Update position of physics body
            Body.RefreshBoxBrush(ref transformPosition);
        }

        /// <summary>
        /// Splits gravity into halves around the move, so the move uses a mid-tick vertical speed;
        /// at 60 Hz each half is 9.81 * (1/60) * 0.5, about 0.082.
        /// </summary>
        private void FullWalkMove()
        {
            // StepOffset collects this tick's vertical snaps from StayOnGround and StepMove.
            StepOffset = 0;
            FallSpeed = -velocity.Y;

            StartGravity();

            // A jump clears IsOnGround, so the same tick already takes the air branch.
            CheckJump();

            // Friction
            if (IsOnGround)
            {
                // Vertical speed is dropped on the ground so friction and acceleration act on
                // horizontal speed only.
                velocity.Y = 0.0f;
                DoFriction();

                // Character is walking
                WalkMove();
            }
            else
            {
                // Character is airborn
                AirMove();
            }

            // IsOnGround and surfaceFriction set here drive the next tick.
            CategorizePosition();
            FinishGravity();
        }

        /// <summary>
        /// Accelerates toward the wish direction and sweeps one tick's displacement; a clear sweep
        /// is taken as is, a blocked one goes to StepMove, and every path ends in StayOnGround so
        /// the character follows downward slopes.
        /// </summary>
        private void WalkMove()
        {
            // Get wish direction and normize it
            wishDir = horizontalMovement;
            wishDir.Y = 0;

            // For example, horizontalMovement (3,0,4) with ForwardSpeed 4 and SideSpeed 2 has
            // length 5, which is clamped to 4.
            float wishSpeed = wishDir.Length();

            if (wishSpeed > 0f)
            {
                wishDir.Normalize();
                MaxSpeed = Math.Max(ForwardSpeed, SideSpeed);
                if (wishSpeed > MaxSpeed)
                {
                    wishSpeed = MaxSpeed;
                }
            }

            // Apply acceleration
            velocity.Y = 0;
            // Vertical speed is zeroed on both sides so the acceleration stays horizontal.
            Accelerate(wishSpeed);
            velocity.Y = 0;

            // Apply stopping
            if (velocity.LengthSquared() < 0.01f)
            {
                velocity = Vector3.Zero;
                StayOnGround(); // Don't bounce down slopes
                return;
            }

            // Scale velocity by timestep
            frameVelocity = velocity * tickTime;

            // Move down the ramp first
            if (!ConvexCast(ref transformPosition, ref frameVelocity))
            {
                // Use the velocity vector directly, no collision
                transformPosition = localTraceInfo.endPos;

                // Reached only on a clear sweep; a blocked one falls through to StepMove, which
                // reuses that sweep's localTraceInfo as its first move.
                StayOnGround();
                return;
            }

            // See if we can go up a step without interference
            StepMove();

            StayOnGround(); // Don't bounce down slopes
        }

        /// <summary>
        /// Accelerates toward the flat wish direction without the ground clamp, then slides the
        /// full 3D velocity, gravity included, through TryPlayerMove.
        /// </summary>
        private void AirMove()
        {
            wishDir = horizontalMovement;
            wishDir.Y = 0;

            float wishSpeed = wishDir.Length();

            if (wishSpeed > 0f)
            {
                wishDir.Normalize();
            }

            AirAccelerate(wishSpeed);

            TryPlayerMove(false);
        }

        /// <summary>
        /// Adds only the shortfall along wishDir, limited per tick to Acceleration * tickTime *
        /// wishSpeed * surfaceFriction; for example, wishSpeed 4, current 3.9, Acceleration 10 and
        /// tickTime 1/60 give 0.667, capped to the 0.1 still missing.
        /// </summary>
        private void Accelerate(float wishSpeed)
        {
            if (!FixedSpeed)
            {
                float addSpeed, accelSpeed;

                // See if we are changing direction a bit
                float currentSpeed = Vector3.Dot(velocity, wishDir);

                // Reduce wishSpeed by the amount of veer
                addSpeed = wishSpeed - currentSpeed;

                // Only add speed when there is some to add
                if (addSpeed > 0)
                {
                    // Determine amount of acceleration
                    accelSpeed = Acceleration * tickTime * wishSpeed * surfaceFriction;

                    // Cap at addSpeed
                    if (accelSpeed > addSpeed)
                    {
                        accelSpeed = addSpeed;
                    }

                    // Adjust speed
                    velocity += wishDir * accelSpeed;
                }
            }
            else
            {
                // FixedSpeed sets velocity straight to the wish vector, ignoring acceleration and
                // surface friction.
                velocity = wishDir * wishSpeed;
            }

            velocity.X *= SpeedDamping;
            velocity.Z *= SpeedDamping;
        }

        /// <summary>
        /// The gain uses wishSpeed capped at AirMaxSpeed while the target stays uncapped; for
        /// example, wish 5, AirMaxSpeed 1, current 0, Acceleration 1 and tickTime 1/60 give
        /// addSpeed 5 and a gain of about 0.017.
        /// </summary>
        private void AirAccelerate(float wishOrigSpeed)
        {
            float wishSpeed = wishOrigSpeed;

            if (wishOrigSpeed > AirMaxSpeed)
            {
                wishSpeed = AirMaxSpeed;
            }

            float addSpeed, accelSpeed;

            // See if we are changing direction a bit
            float currentSpeed = Vector3.Dot(velocity, wishDir);

            // Reduce wishSpeed by the amount of veer
            addSpeed = wishOrigSpeed - currentSpeed;

            // Only add speed when there is some to add
            if (addSpeed > 0)
            {
                // Determine amount of acceleration
                accelSpeed = Acceleration * tickTime * wishSpeed * surfaceFriction;

                // Cap at addSpeed
                if (accelSpeed > addSpeed)
                {
                    accelSpeed = addSpeed;
                }

                // Adjust speed
                velocity += wishDir * accelSpeed;
            }

            velocity.X *= SpeedDamping;
            velocity.Z *= SpeedDamping;
        }

        /// <summary>
        /// Removes control * Friction * tickTime, where control is the larger of speed and
        /// StopSpeed; for example, speed 0.5, StopSpeed 1, Friction 6 and tickTime 1/60 give drop
        /// 0.1, so velocity is scaled to 0.4/0.5.
        /// </summary>
        private void DoFriction()
        {
            float speed, newSpeed, control;
            float drop;

            speed = velocity.Length();
            // Speeds under 0.1 are left alone here; WalkMove stops them outright.
            if (speed < 0.1f)
                return;

            drop = 0;

            // Apply ground friction
            if (IsOnGround)
            {
                control = speed < StopSpeed ? StopSpeed : speed;
                drop += control * Friction * tickTime;
            }

            // Scale the velocity
            newSpeed = speed - drop;
            if (newSpeed < 0)
                newSpeed = 0;
            if (newSpeed != speed)
            {
                newSpeed /= speed;
                Vector3.Multiply(ref velocity, newSpeed, out velocity);
            }
        }

        /// <summary>
        /// On a walkable hit, meaning normal Y above 0.7 (under about 45.6 degrees for a unit
        /// normal), snaps down and adds the drop, which is zero or negative, to StepOffset.
        /// </summary>
        private void StayOnGround()
        {
            if (ConvexCast(ref transformPosition, ref downVector) && localTraceInfo.normal.Y > 0.7f)
            {
                StepOffset += localTraceInfo.endPos.Y - transformPosition.Y;
                transformPosition = localTraceInfo.endPos;
            }
        }

        private void StartGravity()
        {
            velocity.Y -= Gravity * tickTime * 0.5f;
        }

        private void FinishGravity()
        {
            // Runs after CategorizePosition, so a grounded character still ends the tick with a
            // small downward speed.
            velocity.Y -= Gravity * tickTime * 0.5f;
        }

        /// <summary>
        /// Jumps only from the ground; jumpFlag keeps the character from being re-grounded on the
        /// way up.
        /// </summary>
        private void CheckJump()
        {
            if (!Jump || !IsOnGround)
            {
                return;
            }

            IsOnGround = false;
            velocity.Y += jumpSpeed;
            jumpFlag = true;
        }

        /// <summary>
        /// Probes 0.085 below the capsule; ground counts only when the hit normal's Y exceeds 0.7.
        /// </summary>
        private void CategorizePosition()
        {
            surfaceFriction = 1f;
            // An unobstructed fresh jump at 60 Hz still has about 4.43 - 0.082 = 4.35 here, so it
            // skips the probe.
            if (velocity.Y >= 4f)
            {
                IsOnGround = false;
                FallSpeed = 0;
                return;
            }

            Vector3 point = Vector3.Down * 0.085f;

            if (ConvexCast(ref transformPosition, ref point))
            {
                if (jumpFlag && velocity.Y > 0f)
                {
                    IsOnGround = false;
                    FallSpeed = 0;
                    return;
                }

                // Check valid surface
                bool walkable = localTraceInfo.normal.Y > 0.7f;

                // Check surface friction
                if (!walkable)
                {
                    // Steep ground scales acceleration by SlopeFriction.
                    surfaceFriction = SlopeFriction;
                }
                else
                {
                    velocity.Y = 0f;
                }

                // FallSpeed survives only when walkable ground is reached from the air.
                if (IsOnGround || !walkable)
                {
                    jumpFlag = false;
                    FallSpeed = 0;
                }

                IsOnGround = walkable;
                return;
            }

            if (jumpFlag && velocity.Y <= 0f)
            {
                jumpFlag = false;
            }

            surfaceFriction = SlopeFriction;
            IsOnGround = false;
            FallSpeed = 0;
        }

        /// <summary>
        /// Runs the blocked move twice: as a plain slide, and raised by a step, slid, then lowered
        /// onto walkable ground; the result with the larger squared horizontal distance wins, and
        /// ties go to the stepped one.
        /// </summary>
        private void StepMove()
        {
            // TryPlayerMove(true) reuses WalkMove's last sweep, so no cast may run before it.
            Vector3 oldPos = transformPosition;
            Vector3 oldVelocity = velocity;

            // First move forward
            TryPlayerMove(true);

            // Backup values
            Vector3 downPosition = transformPosition;
            Vector3 downVelocity = velocity;

            // Restore original values
            transformPosition = oldPos;
            velocity = oldVelocity;

            // Up
            ConvexCast(ref transformPosition, ref upVector);

            // Raise by as much of the step as is free; a sweep blocked at its start leaves the
            // position as is.
            if (localTraceInfo.fraction > 0f)
            {
                // Use the local position
                transformPosition = localTraceInfo.endPos;
            }

            // Optionally, move vertically
            TryPlayerMove(false);

            // Down

            // Move down a stepsize
            if (!ConvexCast(ref transformPosition, ref downVector) ||
                localTraceInfo.normal.Y < 0.7)
            {
                // Not a valid surface to walk on
                transformPosition = downPosition;
                // No walkable ground under the raised path, so the plain slide is kept.
                velocity = downVelocity;
                return;
            }

            if (localTraceInfo.fraction > 0f)
            {
                // Use the local position
                transformPosition = localTraceInfo.endPos;
            }

            // Backup values
            Vector3 up = transformPosition;

            // Diff down with original
            float downDist = (downPosition.X - oldPos.X) * (downPosition.X - oldPos.X) + (downPosition.Z - oldPos.Z) * (downPosition.Z - oldPos.Z);
            float upDist = (up.X - oldPos.X) * (up.X - oldPos.X) + (up.Z - oldPos.Z) * (up.Z - oldPos.Z);

            // Only apply the down values if they were a greater distance
            if (downDist > upDist)
            {
                transformPosition = downPosition;
                velocity = downVelocity;
            }
            else
            {
                // Skip the up
                velocity.Y = downVelocity.Y;
                // The stepped result keeps the plain slide's vertical speed and records the height
                // it gained.
                StepOffset += up.Y - downPosition.Y;
            }
        }

        /// <summary>
        /// Slides along surfaces for up to 5 sweeps in one tick, clipping velocity against planes
        /// hit since the last progress. precalculated skips the first cast and uses localTraceInfo,
        /// which matches because WalkMove swept velocity * tickTime, the same displacement as this
        /// first pass.
        /// </summary>
        private void TryPlayerMove(bool precalculated)
        {
            int bump, i, j;
            int numBumps = 5;
            int numPlanes;
            Vector3 originalVelocity;

            Vector3 endVelocity = velocity;
            originalVelocity = velocity;
            numPlanes = 0;

            Vector3 newVelocity;
            float time_left = tickTime;
            // Sum of hit fractions; a miss adds 1 and ends the loop, so a hit at 0.4 followed by a
            // miss gives 1.4.
            float fraction = 0;

            for (bump = 0; bump < numBumps; bump++)
            {
                if (velocity == Vector3.Zero)
                {
                    break;
                }

                VectorMA(time_left, ref velocity, out newVelocity);

                bool collided = true;
                if (!precalculated)
                {
                    collided = ConvexCast(ref transformPosition, ref newVelocity);
                }

                precalculated = false;

                fraction += localTraceInfo.fraction;
                // Progress moves the capsule, stores the velocity behind it and forgets old
                // planes, so clipping combines only planes hit without moving in between.
                if (!collided || localTraceInfo.fraction > 0.0f)
                {
                    // Actually covered some distance
                    transformPosition = localTraceInfo.endPos;
                    endVelocity = velocity;
                    numPlanes = 0;
                }

                if (fraction >= 1)
                {
                    break;
                }

                // For example, tickTime 1/60 and a hit at 0.4 leave 0.6/60 seconds.
                time_left -= time_left * localTraceInfo.fraction;

                if (numPlanes >= maxPlanes)
                {
                    // This shouldn't really happen
                    velocity = Vector3.Zero;
                    return;
                }

                planes[numPlanes] = localTraceInfo.normal;
                numPlanes++;

                // Find a plane that it can slide along
                for (i = 0; i < numPlanes; i++)
                {
                    // Seeks a plane whose clipped velocity points into no other recorded plane.
                    ClipVelocity(ref endVelocity, ref planes[i], out velocity, 1f);

                    for (j = 0; j < numPlanes; j++)
                    {
                        if (j != i)
                        {
                            if (Vector3.Dot(velocity, planes[j]) < 0)
                            {
                                break;  // Not ok
                            }
                        }
                    }

                    if (j == numPlanes) // clear
                    {
                        break;
                    }
                }

                // When no single plane works, two planes mean sliding along their crease through
                // the cross product; any other count stops all motion.
                if (i == numPlanes) // No planes were touched
                {
                    // Go along the crease
                    if (numPlanes != 2)
                    {
                        velocity.Clear();
                        return;
                    }

                    if (planes[0] != planes[1])
                    {
                        // Calculate cross product
                        Vector3 c = Vector3.Zero;
                        Vector3.Cross(ref planes[0], ref planes[1], out c);
                        c.Normalize();
                        Vector3.Multiply(ref c, Vector3.Dot(c, velocity), out velocity);
                    }
                }

                // if velocity is against the original velocity, stop dead to
                // avoid tiny occilations in sloping corners
                if (Vector3.Dot(velocity, originalVelocity) < 0f)
                {
                    velocity.Clear();
                    return;
                }
            }
        }

        /// <summary>
        /// Writes direction * scale into dest; TryPlayerMove uses it to turn velocity into the
        /// displacement for the remaining time.
        /// </summary>
        private void VectorMA(float scale, ref Vector3 direction, out Vector3 dest)
        {
            dest.X = direction.X * scale;
            dest.Y = direction.Y * scale;
            dest.Z = direction.Z * scale;
        }

        /// <summary>
        /// Removes the part of inVector along normal, scaled by overbounce; for example, (1,-1,0)
        /// against normal (0,1,0) with overbounce 1 gives backoff -1 and (1,0,0).
        /// </summary>
        private void ClipVelocity(ref Vector3 inVector, ref Vector3 normal, out Vector3 outVector, float overbounce)
        {
            float backoff = Vector3.Dot(inVector, normal) * overbounce;
            Vector3 change;

            Vector3.Multiply(ref normal, backoff, out change);
            outVector = inVector - change;

            float adjust = Vector3.Dot(outVector, normal);
            if (adjust < 0.0f)
            {
                outVector = outVector + normal * adjust;
            }

            // Results shorter than about 0.001 become zero.
            if (outVector.LengthSquared() < 1.0000001e-6f)
            {
                outVector.Clear();
            }
        }

        /// <summary>
        /// Outcome of one sweep: the end of the capsule centre, the hit normal, and the fraction
        /// covered, which is 1 on a miss.
        /// </summary>
        private class TraceInfo
        {
            public Vector3  endPos;
            public Vector3  normal;
            public float    fraction;
        }

        public class CharacterTag { }
        /// <summary>
        /// Sweeps Body along sweep through PhyScene, treats each hit's T as the fraction of the
        /// sweep, and keeps the nearest hit in localTraceInfo; on a miss the end is
        /// startingPosition + sweep and it returns false.
        /// </summary>
        public bool ConvexCast(ref Vector3 startingPosition, ref Vector3 sweep)
        {
            bool hit = false;
            hitCollection.Clear();
            if (PhyScene.ConvexCast(Body, ref startingPosition, ref sweep, hitCollection))
            {
                // Starting above any real fraction makes the first hit below 2 the nearest.
                localRayHit.T = 2f;
                for (int i = 0; i < hitCollection.Count; i++)
                {
                    RayHit rayHit = hitCollection[i];
                    if (rayHit.T < localRayHit.T)
                    {
                        localRayHit = rayHit;
                        hit = true;
                    }
                    else if (rayHit.T == localRayHit.T && rayHit.T < 1f)
                    {
                        // Equal nearest hits under 1 merge their normals; for example, (1,0,0) and
                        // (0,1,0) at 0.5 give about (0.707,0.707,0).
                        Vector3.Add(ref localRayHit.Normal, ref rayHit.Normal, out localRayHit.Normal);
                        localRayHit.Normal.Normalize();
                    }
                }
            }

            if (!hit)
            {
                localTraceInfo.fraction = 1f;
                localTraceInfo.endPos = startingPosition + sweep;
                return false;
            }

            localTraceInfo.fraction = localRayHit.T;
            localTraceInfo.normal = localRayHit.Normal;
            localTraceInfo.endPos = localRayHit.Location;
            return true;
        }
    }
}

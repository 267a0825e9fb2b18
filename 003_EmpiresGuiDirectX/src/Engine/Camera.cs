using System;
using System.Windows.Forms;
using Empires.Utils.Numeric;
using SharpDX;
using Rectangle = System.Drawing.Rectangle;

namespace Empires.Gui.DirectX.Engine
{
    /// <summary>
    /// Keeps eye, target and the view, projection and ortho matrices, rebuilding each matrix lazily
    /// on first read after something it depends on has changed.
    /// </summary>
    public sealed class Camera
    {
        private const float Epsilon = .000001f;
        private static readonly Matrix worldMatrix = Matrix.Identity; //Never changes

        public static readonly Vector3 Up = Vector3.UnitY;
        private Vector3 eye;
        private Vector3 target;
        private Vector3 up = Up;
        private float fieldOfView;
        private float aspectRatio;
        private float nearPlane;
        private float farPlane;
        private Matrix viewMatrix;
        private Matrix projectionMatrix;
        private Matrix orthoMatrix;
        private Matrix baseViewMatrix;
        private float forwardSpeed;
        private float backwardSpeed;
        private float leftSpeed;
        private float rightSpeed;
        private bool viewDirty = true;
        private bool projectionDirty = true;
        private bool orthoDirty = true;

        public Camera()
        {
            // Each wheel notch moves the eye along Z by twice the wheel delta, so one standard
            // notch of 120 moves it 240 units.
            GameEngine.Form.MouseWheel +=
                (sender, e) =>
                {
                    eye.Z += e.Delta * 2;
                    // The eye sits on negative Z looking toward the origin, so the clamp keeps it
                    // between the far plane and just inside the near plane. With NearPlane 1 and
                    // FarPlane 1000 it stays between -1000 and 1.
                    eye.Z = eye.Z.Clamp(-NearPlane + 2, -FarPlane);
                    viewDirty = true;
                };
            GameEngine.Form.Resize +=
                (o, e) =>
                {
                    // Only the ortho matrix depends on the client size. The perspective matrix
                    // uses AspectRatio, which this class does not update on resize.
                    orthoDirty = true;
                };
        }

        /// <summary>
        /// Takes the map bounds in pixels and keeps the screen centre far enough inside them that
        /// the view never shows past an edge.
        /// </summary>
        public void HandleMovement(float xMin, float xMax, float yMin, float yMax)
        {
            //Calculate the actual min and max values
            //Min is the centre of the screen minus half its height
            //Max is the centre of the screen plus half its height
            float screenHeight = GameEngine.Form.ClientRectangle.Height,
                  screenWidth = GameEngine.Form.ClientRectangle.Width;

            // Shrinks the X range by half a screen width on each side. With xMin 0, xMax 2000 and
            // a width of 800, the eye X stays within 400 to 1600.
            xMin += screenWidth / 2f;
            xMax -= screenWidth / 2f;
            // Screen Y grows downward while world Y grows upward, so the Y bounds are negated
            // before the half height is applied. With yMin 0 and a height of 600, the upper limit
            // becomes -300.
            yMin = -yMin - screenHeight / 2f;
            yMax = -yMax + screenHeight / 2f;

            //Move the camera in accordance with the limits set
            MoveForward(yMin);
            // All four directions run every frame, even when no key is held, so that released keys
            // keep decelerating instead of stopping dead.
            MoveBackward(yMax);
            MoveLeft(xMin);
            MoveRight(xMax);

            //Centre on the player if they are not searching
            if (!GameEngine.Keyboard.IsDown(Keys.H))
            {
                // Copying only X and Y keeps the view looking straight down Z. While H is held the
                // target stays put, so panning tilts the view instead.
                target.X = eye.X;
                target.Y = eye.Y;
                viewDirty = true;
            }

            //Narrow the field of view while the key is held
            if (GameEngine.Keyboard.IsDown(Keys.I))
            {
                // There is no lower or upper bound here, so holding the key can push the field of
                // view toward zero or past pi.
                FieldOfView -= .005f;
            }

            //Widen the field of view while the key is held
            if (GameEngine.Keyboard.IsDown(Keys.O))
            {
                FieldOfView += .005f;
            }
        }

        /// <summary>
        /// Adjusts the movement speed of the camera in a direction and returns if the camera should be moved
        /// </summary>
        /// <param name="speed">The speed to adjust</param>
        /// <param name="key">They key to check is held down</param>
        /// <returns>If the camera should move</returns>
        private static bool AdjustSpeed(ref float speed, Keys key)
        {
            //Use the timer's time elapsed to determine the camera's speed
            float moveElapsed = GameEngine.Timer.Elapsed * 10.0f;

            //If the key is held down then add speed to the desired direction
            //Clamp it to the maximum desired speed
            if (GameEngine.Keyboard.IsDown(key))
            {
                // Holding Z doubles the top speed.
                float maxSpeed = GameEngine.Keyboard.IsDown(Keys.Z) ? .7f : .35f;

                // Acceleration and both caps scale with elapsed time, so the movement per frame
                // tracks frame time instead of frame count.
                speed += moveElapsed * .02f;

                // The cap is recomputed every frame from that frame's elapsed time. A short frame
                // can therefore clip speed that a longer frame had built up.
                float currentMax = moveElapsed * maxSpeed;
                if (speed > currentMax)
                {
                    // Clamping after the increment means the speed reaches the cap but never
                    // overshoots it.
                    speed = currentMax;
                }
            }
            else
            {
                //The key has been let go, so slow down the movement
                speed -= moveElapsed * .008f;

                //Speed cannot be negative
                if (speed <= 0)
                {
                    // Resetting to exactly zero stops small negative drift from building up over
                    // many idle frames.
                    speed = 0;

                    //The camera has stopped, so it does not move
                    return false;
                }
            }

            // A key that was released but is still slowing down returns true, so the camera keeps
            // gliding until the speed reaches zero.
            return true;
        }

        /// <summary>
        /// Moves the camera forward if required
        /// </summary>
        /// <param name="limit">The limit in pixels to stop moving</param>
        private void MoveForward(float limit)
        {
            if (AdjustSpeed(ref forwardSpeed, Keys.Up))
            {
                eye.Y += forwardSpeed;

                // Clamping after the step stops the eye from overshooting the limit on a large
                // speed step.
                if (eye.Y > limit)
                {
                    eye.Y = limit;
                }

                viewDirty = true;
            }
        }

        /// <summary>
        /// Moves the camera backwards if required
        /// </summary>
        /// <param name="limit">The limit in pixels to stop moving</param>
        private void MoveBackward(float limit)
        {
            if (AdjustSpeed(ref backwardSpeed, Keys.Down))
            {
                eye.Y -= backwardSpeed;

                if (eye.Y < limit)
                {
                    eye.Y = limit;
                }

                viewDirty = true;
            }
        }

        /// <summary>
        /// Moves the camera left if required
        /// </summary>
        /// <param name="limit">The limit in pixels to stop moving</param>
        private void MoveLeft(float limit)
        {
            if (AdjustSpeed(ref leftSpeed, Keys.Left))
            {
                eye.X -= leftSpeed;

                if (eye.X < limit)
                {
                    eye.X = limit;
                }

                viewDirty = true;
            }
        }

        /// <summary>
        /// Moves the camera right if required
        /// </summary>
        /// <param name="limit">The limit in pixels to stop moving</param>
        private void MoveRight(float limit)
        {
            if (AdjustSpeed(ref rightSpeed, Keys.Right))
            {
                eye.X += rightSpeed;

                if (eye.X > limit)
                {
                    eye.X = limit;
                }

                viewDirty = true;
            }
        }

        public Vector3 Eye
        {
            get { return eye; }
            set
            {
                // The change check avoids marking the view dirty when the value is the same, which
                // would rebuild the matrix for nothing.
                if (eye != value)
                {
                    eye = value;
                    viewDirty = true;
                }
            }
        }

        public Vector3 Target
        {
            get { return target; }
            set
            {
                if (target != value)
                {
                    target = value;
                    viewDirty = true;
                }
            }
        }

        public float FieldOfView
        {
            get { return fieldOfView; }
            set
            {
                // Float changes smaller than Epsilon are ignored, so a tiny change never triggers
                // a rebuild.
                if (Math.Abs(fieldOfView - value) > Epsilon)
                {
                    fieldOfView = value;
                    projectionDirty = true;
                }
            }
        }

        public float AspectRatio
        {
            get { return aspectRatio; }
            set
            {
                if (Math.Abs(aspectRatio - value) > Epsilon)
                {
                    aspectRatio = value;
                    projectionDirty = true;
                }
            }
        }

        public float NearPlane
        {
            get { return nearPlane; }
            set
            {
                // Both the perspective and ortho matrices use the clip planes, so both are marked
                // dirty.
                if (Math.Abs(nearPlane - value) > Epsilon)
                {
                    nearPlane = value;
                    projectionDirty = true;
                    orthoDirty = true;
                }
            }
        }

        public float FarPlane
        {
            get { return farPlane; }
            set
            {
                if (Math.Abs(farPlane - value) > Epsilon)
                {
                    farPlane = value;
                    projectionDirty = true;
                    orthoDirty = true;
                }
            }
        }

        /// <summary>
        /// Always the identity matrix, so world space and model space are the same.
        /// </summary>
        public static Matrix WorldMatrix
        {
            get { return worldMatrix; }
        }

        public Matrix ViewMatrix
        {
            get
            {
                if (viewDirty)
                {
                    RebuildViewMatrix();
                }
                return viewMatrix;
            }
        }

        public Matrix ProjectionMatrix
        {
            get
            {
                if (projectionDirty)
                {
                    RebuildProjectionMatrix();
                }
                return projectionMatrix;
            }
        }

        public Matrix OrthoMatrix
        {
            get
            {
                if (orthoDirty)
                {
                    RebuildOrthoMatrix();
                }

                return orthoMatrix;
            }
        }

        public Matrix BaseViewMatrix
        {
            get { return baseViewMatrix; }
            set { baseViewMatrix = value; }
        }

        private void RebuildViewMatrix()
        {
            // The up vector is the fixed Y axis. A target straight above or below the eye along Y
            // would make this degenerate, but the camera only moves the eye in X, Y and Z while
            // looking along Z.
            Matrix.LookAtLH(ref this.eye, ref this.target, ref up, out viewMatrix);
            viewDirty = false;
        }

        private void RebuildProjectionMatrix()
        {
            Matrix.PerspectiveFovLH(FieldOfView, AspectRatio, NearPlane, FarPlane, out projectionMatrix);
            projectionDirty = false;
        }

        private void RebuildOrthoMatrix()
        {
            Rectangle screenRect = GameEngine.Form.ClientRectangle;

            // Sized to the client area in pixels, so one unit maps to one pixel for screen-space
            // drawing.
            Matrix.OrthoLH(screenRect.Width, screenRect.Height, NearPlane, FarPlane, out orthoMatrix);
            orthoDirty = false;
        }
    }
}

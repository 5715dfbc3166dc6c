/*
 * Polls the keyboard through DirectInput once per Update and turns the arrow keys, A, S, Return
 * and Escape into flags. Each successful poll first moves the current flags into the previous ones
 * and clears them. A key therefore counts as just released when it was down at the last successful
 * poll and is up now. Callers set the window handle, call Init, then call Update once per frame
 * before reading the properties.
 */
using System;
using MDXInput = Microsoft.DirectX.DirectInput;
using System.Timers;


namespace Garmelia.FinderKeeperServer.Input
{
    class BasicInput
    {
        private MDXInput.Device keyboardDevice;
        private IntPtr windowHandle;

        private bool directionUp;
        private bool directionLeft;
        private bool directionRight;
        private bool directionDown;

        private bool prevDirectionUp;
        private bool prevDirectionLeft;
        private bool prevDirectionRight;
        private bool prevDirectionDown;

        /// <summary>
        /// Flags for A and S, allocated in Init.
        /// </summary>
        private bool[] actionButtons;
        private bool selectButton;
        private bool prevSelectButton;

        private bool backButton;
        private bool prevBackButton;


        public bool DirectionUp
        {
            get
            {
                return directionUp;
            }
        }

        public bool DirectionDown
        {
            get
            {
                return directionDown;
            }
        }

        public bool DirectionLeft
        {
            get
            {
                return directionLeft;
            }
        }

        public bool DirectionRight
        {
            get
            {
                return directionRight;
            }
        }

        public bool ButtonSelectPressed
        {
            get
            {
                return selectButton;
            }
        }

        public bool ButtonSelectJustReleased
        {
            get
            {
                return !selectButton && prevSelectButton;
            }
        }

        public bool ButtonBackPressed
        {
            get
            {
                return backButton;
            }
        }

        public bool ButtonBackJustReleased
        {
            get
            {
                return !backButton && prevBackButton;
            }
        }

        public bool DirectionUpJustReleased
        {
            get
            {
                return !directionUp && prevDirectionUp;
            }
        }

        public bool DirectionDownJustReleased
        {
            get
            {
                return !directionDown && prevDirectionDown;
            }
        }

        public bool DirectionLeftJustReleased
        {
            get
            {
                return !directionLeft && prevDirectionLeft;
            }
        }

        public bool DirectionRightJustReleased
        {
            get
            {
                return !directionRight && prevDirectionRight;
            }
        }

        public void SetWindowHandle(IntPtr newWindowHandle)
        {
            windowHandle = newWindowHandle;
        }

        /// <summary>
        /// Releases any existing device and creates a fresh one, and returns the status of the
        /// creation. actionButtons must exist before ResetStatus, which loops over it.
        /// </summary>
        public int Init()
        {
            int status = 0;
            // kill all current devices first
            status = DeinitDirectInput();
            status = InitDirectInput();

            actionButtons = new bool[2];

            ResetStatus();
            return status;
        }

        public int Deinit()
        {
            DeinitDirectInput();
            return 0;
        }

        private int DeinitDirectInput()
        {
            if (keyboardDevice != null)
            {
                keyboardDevice.Unacquire();
            }

            return 0;
        }

        private int InitDirectInput()
        {

            keyboardDevice = new MDXInput.Device(MDXInput.SystemGuid.Keyboard);
            if (keyboardDevice == null)
            {
                Console.WriteLine("ERROR! Failed to create keyboard device");
                return -1;
            }
            
            // Non-exclusive foreground access shares the keyboard with other programs and loses
            // acquisition when the window loses focus, which Update then handles.
            keyboardDevice.SetCooperativeLevel(windowHandle, MDXInput.CooperativeLevelFlags.NonExclusive | MDXInput.CooperativeLevelFlags.Foreground);
            keyboardDevice.Acquire();

            return 0;
        }

        public int Update()
        {
            MDXInput.Key[] keys = null;
            try
            {
                keys = keyboardDevice.GetPressedKeys();
            }
            catch
            {
                // the window is not in the foreground: try again on the next frame
                try
                {
                    keyboardDevice.Acquire();
                }
                catch
                {
                }
                // On failure the flags keep their last values, so the pressed and just-released
                // properties repeat the previous poll until a poll succeeds.
                return -1;
            }

            // Clearing must come before the key loop, because only keys in this poll's list are
            // set back to true.
            ResetStatus();
            foreach (MDXInput.Key key in keys)
            {
                switch (key)
                {
                    case MDXInput.Key.DownArrow:
                        directionDown = true;
                        break;

                    case MDXInput.Key.UpArrow:
                        directionUp = true;
                        break;

                    case MDXInput.Key.LeftArrow:
                        directionLeft = true;
                        break;

                    case MDXInput.Key.RightArrow:
                        directionRight = true;
                        break;

                    case MDXInput.Key.A:
                        actionButtons[0] = true;
                        break;

                    case MDXInput.Key.S:
                        actionButtons[1] = true;
                        break;

                    case MDXInput.Key.Return:
                        selectButton = true;
                        break;

                    case MDXInput.Key.Escape:
                        backButton = true;
                        break;

                }
            }

            return 0;
        }

        private void ResetStatus()
        {
            // Previous values are copied before clearing; otherwise every just-released property
            // would read false.
            prevDirectionUp = directionUp;
            prevDirectionLeft = directionLeft;
            prevDirectionRight = directionRight;
            prevDirectionDown = directionDown;

            directionUp = false;
            directionLeft = false;
            directionRight = false;
            directionDown = false;

            for (int i = 0; i < actionButtons.Length; i++)
            {
                actionButtons[i] = false;
            }

            prevSelectButton = selectButton;
            selectButton = false;
            prevBackButton = backButton;
            backButton = false;
        }
    }
}

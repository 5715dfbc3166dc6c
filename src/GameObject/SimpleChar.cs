/*
 * Drives one sprite character that up to four players can steer together, drawn as a camera-facing
 * billboard with a shadow mesh and per-player indicator arrows attached to it. Init builds the
 * scene nodes and the per-player arrays, and it must run before Reset, which fills those arrays,
 * and before Update. Each Update reads the selected input source, turns every player's input into
 * an X/Z speed, and sums them into totalRunningSpeedX/Z. UpdatePosition applies that sum inside
 * the world bounds and asks the CharacterManager, when one is set, whether the move is allowed. It
 * then checks item pickups, advances the stand/run animation and re-aims the arrows.
 */
using System;
using System.Collections.Generic;
using IrrlichtNETCP;
using Garmelia.FinderKeeperServer.Input;

namespace Garmelia.FinderKeeperServer.GameObject
{
    class SimpleChar : BaseObject
    {
        private float DiagonalMultiplier = (float)Math.Sin(Math.PI / 4.0);
        /// <summary>
        /// Upper limit for players on one character; it also sets the length of every per-player
        /// array and the number of indicator arrows.
        /// </summary>
        private int MaxControllingPlayers = 4;

        /// <summary>
        /// Camera-facing sprite whose texture is swapped each frame to the current animation frame;
        /// the shadow is its child, and the arrows are children of the shadow.
        /// </summary>
        protected BillboardSceneNode sceneNode;
        protected AnimatedMeshSceneNode shadowNode;
        protected AnimatedMesh shadowMesh;
        protected WorldManager world;
        protected ObjectManager objectManager;
        protected SystemRecorder systemLogger;
        private AnimatedMeshSceneNode[] arrowNodes;
        private int numOfArrows;
        private AnimatedMesh arrowMesh;

        protected CharacterManager characterManager;
        /// <summary>
        /// Stays -1 until ID is set; InitSprites reads it to pick the sprite folder, so set ID
        /// before Init.
        /// </summary>
        protected int charactermanagerID = -1;

        /// <summary>
        /// Count of players whose inputs are summed; every input loop runs only over the first
        /// numOfControllingPlayers slots.
        /// </summary>
        private int numOfControllingPlayers;
        private BasicInput basicInput;
        private InputManager.InputSourceType inputDataSource;
        private InputManager.WiimoteData[] wiimoteData;
        /// <summary>
        /// Input slot per player, filled with consecutive values by SetInputID; Reset sets every
        /// slot to -1.
        /// </summary>
        private int[] inputId;
        private WiiCursor[] cursorData;

        protected AnimationSet[] animations;
        protected int currentAnimationSet;
        protected int numOfAnimationsSets;
        /// <summary>
        /// Per-player speed magnitude; the X and Z arrays hold its components and are summed into
        /// the total fields.
        /// </summary>
        protected float[] runningSpeed;
        protected float runningSpeedMax;
        protected float[] runningSpeedX;
        protected float[] runningSpeedZ;
        protected float totalRunningSpeed;
        protected float totalRunningSpeedX;
        protected float totalRunningSpeedZ;
        protected int score;
        protected double[] movingDirectionAngle; // in radians
        /// <summary>
        /// Reads and writes only player 0's speed.
        /// </summary>
        public float RunningSpeed
        {
            get
            {
                return runningSpeed[0];
            }
            set
            {
                runningSpeed[0] = value;
            }
        }
        public float RunningSpeedTotalX
        {
            get
            {
                return totalRunningSpeedX;
            }
        }
        public float RunningSpeedTotalZ
        {
            get
            {
                return totalRunningSpeedZ;
            }
        }
        public float RunningSpeedMax
        {
            get
            {
                return runningSpeedMax;
            }
            set
            {
                runningSpeedMax = value;
            }
        }

        /// <summary>
        /// Also pushes the direction into the current animation set, so animations must exist (Init
        /// has run) before this is set.
        /// </summary>
        public override BaseObject.Direction MovingDirection
        {
            set
            {
                base.MovingDirection = value;
                animations[currentAnimationSet].Direction = value;
            }
        }
        /// <summary>
        /// The getter returns only player 0's slot; the setter assigns consecutive slots to all
        /// controlling players, so set NumOfControllingPlayers and InputDataSource first.
        /// </summary>
        public int InputID
        {
            get
            {
                return inputId[0];
            }
            set
            {
                SetInputID(value);
            }
        }
        public InputManager.InputSourceType InputDataSource
        {
            get
            {
                return inputDataSource;
            }
            set
            {
                inputDataSource = value;
            }
        }
        /// <summary>
        /// Keeps the billboard node at the logical position; the null check allows the assignment
        /// before the node exists.
        /// </summary>
        public override Vector3D Position
        {
            get
            {
                return base.Position;
            }
            set
            {
                base.Position = value;
                if (sceneNode != null)
                {
                    sceneNode.Position = value;
                }
            }
        }
        public CharacterManager CharacterManager
        {
            get
            {
                return characterManager;
            }
            set
            {
                characterManager = value;
            }
        }
        public int ID
        {
            get
            {
                return charactermanagerID;
            }
            set
            {
                charactermanagerID = value;
            }
        }
        /// <summary>
        /// Hides or shows the billboard along with its child shadow and arrows; sceneNode must
        /// already exist, which is why Init sets this only after creating it.
        /// </summary>
        public override bool Available
        {
            get
            {
                return base.Available;
            }
            set
            {
                base.Available = value;
                sceneNode.Visible = value;
                sceneNode.UpdateAbsolutePosition();
            }
        }
        /// <summary>
        /// Values above MaxControllingPlayers are clamped to 4; other values are stored as given.
        /// </summary>
        public int NumOfControllingPlayers
        {
            get
            {
                return numOfControllingPlayers;
            }
            set
            {
                if (value > MaxControllingPlayers)
                {
                    numOfControllingPlayers = MaxControllingPlayers;
                }
                else
                {
                    numOfControllingPlayers = value;
                }
            }
        }
        public int Score
        {
            get
            {
                return score;
            }
            set
            {
                score = value;
            }
        }

        /// <summary>
        /// Returns -1 when the sprites or the billboard cannot be created and 0 otherwise; a
        /// missing shadow or arrow mesh does not fail Init.
        /// </summary>
        public override int Init()
        {
            videoDriver = Game.VideoDriver;
            sceneManager = Game.SceneManager;
            world = Game.WorldManager;
            objectManager = Game.ObjectManager;
            systemLogger = Game.SystemLogger;

            if (InitSprites() != 0)
            {
                return -1;
            }

            // A 256x256 billboard; its centre is placed at height 128 below, so its bottom edge
            // sits at height 0.
            sceneNode = sceneManager.AddBillboardSceneNode(sceneManager.RootSceneNode, new Dimension2Df(256, 256), -1);
            if (sceneNode == null)
            {
                return -1;
            }
            sceneNode.SetMaterialFlag(MaterialFlag.Lighting, false);
            sceneNode.SetMaterialType(MaterialType.TransparentAlphaChannel);
            sceneNode.GetMaterial(0).MaterialTypeParam = .01f;

            Position = new Vector3D(0, 128, 0);

            // Set shadow scenenode
            shadowMesh = sceneManager.GetMesh("media/Shadow.x");
            if (shadowMesh != null)
            {
                shadowNode = sceneManager.AddAnimatedMeshSceneNode(shadowMesh);
                // Offset relative to the billboard: -127 on Y brings the shadow down to the
                // sprite's feet, matching the bounding circle offset set below.
                shadowNode.Position = new Vector3D(0, -127, -40);
                shadowNode.SetMaterialFlag(MaterialFlag.Lighting, false);

                shadowNode.GetMaterial(0).MaterialTypeParam = .01f;
                shadowNode.Scale = new Vector3D(1f, 1f, .5f);
                shadowNode.SetMaterialType(MaterialType.TransparentAlphaChannel);

                if (shadowNode != null)
                {
                    sceneNode.AddChild(shadowNode);
                }
            }
            arrowMesh = sceneManager.GetMesh("media/arrows/simpleArrow.x");
            // Arrays sized to the maximum so NumOfControllingPlayers can change later without
            // reallocation.
            arrowNodes = new AnimatedMeshSceneNode[MaxControllingPlayers];
            numOfArrows = 0;

            runningSpeed = new float[MaxControllingPlayers];
            runningSpeedX = new float[MaxControllingPlayers];
            runningSpeedZ = new float[MaxControllingPlayers];
            movingDirectionAngle = new double[MaxControllingPlayers];
            numOfControllingPlayers = 1;
            inputId = new int[MaxControllingPlayers];
            wiimoteData = new InputManager.WiimoteData[MaxControllingPlayers];
            cursorData = new WiiCursor[MaxControllingPlayers];
            basicInput = Game.BasicInput;
            
            Available = true;
            // The collision circle is centred at the feet (same -127 offset as the shadow) with
            // radius 50.
            boundingCircleRelativePosition = new Vector2D(0, -127);
            boundingCircleRadius = 50f;
            characterManager = null;
            return 0;
        }
        /// <summary>
        /// Adds one arrow per call, up to four; arrow i shows player i's direction and speed in
        /// Update. Calls past four, or with no arrow mesh loaded, do nothing.
        /// </summary>
        public void AddIndicatorArrow(Texture arrowtexture)
        {
            if (numOfArrows < MaxControllingPlayers)
            {
                if (arrowMesh != null)
                {
                    AnimatedMeshSceneNode arrow = sceneManager.AddAnimatedMeshSceneNode(arrowMesh);
                    // Arrow 0 sits at height 1, arrow 3 at height 4, relative to the shadow.
                    arrow.Position = new Vector3D(0, numOfArrows + 1, 0);
                    arrow.SetMaterialTexture(0, arrowtexture);
                    arrow.SetMaterialFlag(MaterialFlag.Lighting, false);
                    arrow.SetMaterialType(MaterialType.TransparentAlphaChannel);
                    arrowNodes[numOfArrows] = arrow;
                    ++numOfArrows;
                    if (arrow != null)
                    {
                        shadowNode.AddChild(arrow);
                    }
                }
            }
        }
        /// <summary>
        /// Releases the animations and drops the node and manager references; Update, Reset or
        /// Available would then hit null fields, so Init must run again before reuse.
        /// </summary>
        public override int Deinit()
        {
            for (int i = 0; i < numOfAnimationsSets; ++i)
            {
                animations[i].DeInit();
            }
            animations = null;
            sceneNode = null;
            sceneManager = null;
            videoDriver = null;
            return 0;
        }

        /// <summary>
        /// Returns the character to standing, facing South, with zero speed and score 10 as the
        /// maximum speed. It also clears all input bindings, so InputID must be set again after
        /// each Reset.
        /// </summary>
        public override int Reset()
        {
            currentAction = ActionStatus.Stand;
            // Runs before the animation loop below; each set then copies this same direction.
            MovingDirection = Direction.South;
            for (int i = 0; i < MaxControllingPlayers; ++i)
            {
                movingDirectionAngle[i] = Math.PI;
                runningSpeed[i] = 0;
                runningSpeedX[i] = 0;
                runningSpeedZ[i] = 0;
                inputId[i] = -1;
                wiimoteData[i] = null;
            }
            RunningSpeedMax = 10;
            Score = 0;
            currentAnimationSet = 0;
            for (int i = 0; i < numOfAnimationsSets; ++i)
            {
                animations[i].Reset();
                animations[i].Direction = MovingDirection;

            }
            sceneNode.SetMaterialTexture(0, animations[currentAnimationSet].GetTexture());
            // Removes arrows from the scene, so AddIndicatorArrow must be called again after each
            // Reset.
            for (int i = 0; i < numOfArrows; ++i)
            {
                arrowNodes[i].RemoveAll();
                arrowNodes[i].Remove();
                arrowNodes[i] = null;
            }
            numOfArrows = 0;
            return 0;
        }
        /// <summary>
        /// Order per frame: input turns into speeds, speeds into a position, the position into a
        /// pickup check, then animation and arrows are refreshed. An unavailable character skips
        /// all of it.
        /// </summary>
        public override int Update()
        {
            if (!isAvailable)
            {
                return 0;
            }
            // An unmatched input source leaves the speeds from the previous frame, which
            // UpdatePosition applies again.
            switch (inputDataSource)
            {
                case InputManager.InputSourceType.JoystickKeyboard:
                    ProcessInputJoystickKeyboard();
                    break;
                case InputManager.InputSourceType.WiimoteIR:
                    ProcessInputCursor();
                    break;
                case InputManager.InputSourceType.WiimoteAccelerometer:
                    ProcessInputAccelerometer();
                    break;
                case InputManager.InputSourceType.WiimoteDpad:
                    ProcessInputDpad();
                    break;

            }
            UpdatePosition();
            CheckObjectCollision();
            animations[currentAnimationSet].Update();
            sceneNode.SetMaterialTexture(0, animations[currentAnimationSet].GetTexture());

            // Update arrows
            for (int i=0; i<numOfArrows; ++i)
            {
                Vector3D eulerAngle = arrowNodes[i].Rotation;
                // Converts player i's radian angle to degrees for the node rotation; for example
                // π/2 gives 90.
                eulerAngle.Y = (float)((float)(180/Math.PI)*movingDirectionAngle[i]);
                arrowNodes[i].Rotation = eulerAngle;

                Vector3D scale = arrowNodes[i].Scale;
                // Arrow width and length grow with the player's share of maximum speed, never
                // below 1; with max 10, speed 6 gives 1.5 and speed 2 gives 0.5, raised to 1.
                float scaleSize = 2.5f * (runningSpeed[i] / runningSpeedMax);
                if (scaleSize < 1f)
                {
                    scaleSize = 1f;
                }
                scale.Z = scaleSize;
                scale.X = scaleSize;
                arrowNodes[i].Scale = scale;
            }
            return 0;
        }
        /// <summary>
        /// Drawing is done by the scene manager through the nodes created in Init; nothing is drawn
        /// here.
        /// </summary>
        public override int Render()
        {
            return 0;
        }

        /// <summary>
        /// Stand selects set 0 and Run selects set 1; any other status keeps the current set. The
        /// new set takes over the old set's frame and direction, so switching between stand and run
        /// does not restart the cycle or change facing.
        /// </summary>
        public override void SetAction(ActionStatus newStatusAction)
        {
            currentAction = newStatusAction;
            int oldAnimationSet = currentAnimationSet;
            switch (newStatusAction)
            {
                case ActionStatus.Stand:
                    currentAnimationSet = 0;
                    break;
                case ActionStatus.Run:
                    currentAnimationSet = 1;
                    break;
                default:
                    break;
            }
            animations[currentAnimationSet].CurrentFrame = animations[oldAnimationSet].CurrentFrame;
            animations[currentAnimationSet].Direction = animations[oldAnimationSet].Direction;
        }
        // Start of private functions
        private int InitSprites()
        {
            numOfAnimationsSets = 2;
            int numOfFramesInSet = 4;
            // The folder comes from ID: ID 0 gives "media/tiles02/", ID 7 gives "media/tiles09/",
            // ID 8 wraps to tiles02; the default -1 gives -1 % 8 = -1, so "media/tiles01/".
            string tilePath = "media/tiles0" + ((ID % 8) + 2) + "/";
            string[] animesetNames = new string[numOfAnimationsSets];
            animesetNames[0] = "stand";
            animesetNames[1] = "run";

            string[] directionNames = new string[8];
            directionNames[0] = "down";
            directionNames[1] = "downright";
            directionNames[2] = "right";
            directionNames[3] = "upright";
            directionNames[4] = "up";
            directionNames[5] = "upleft";
            directionNames[6] = "left";
            directionNames[7] = "downleft";
            string[][] sprite = new string[numOfAnimationsSets][];
            // Each set holds 8 directions × 4 frames = 32 paths, grouped by direction;
            // "run-right-2.png" is at index 2*4+2 = 10.
            for (int k = 0; k < numOfAnimationsSets; ++k)
            {
                sprite[k] = new string[directionNames.Length * numOfFramesInSet];
                int fileIndex = 0;
                for (int i = 0; i < directionNames.Length; ++i)
                {
                    for (int j = 0; j < numOfFramesInSet; ++j)
                    {
                        sprite[k][fileIndex] = tilePath + animesetNames[k] + "-" + directionNames[i] + "-" + j + ".png";
                        ++fileIndex;
                    }
                }               
            }
            animations = new AnimationSet[numOfAnimationsSets];
            for (int k = 0; k < numOfAnimationsSets; ++k)
            {
                animations[k] = new AnimationSet();
                animations[k].Init();
                animations[k].LoadSprites(numOfFramesInSet, sprite[k]);
                // Every set uses the same frame delay of 8.
                animations[k].FrameDelay = 8;
            }
            return 0;           
        }
        /// <summary>
        /// On a hit, the item is hidden and a random item is added in its place. A GetItem event is
        /// logged with the position and total speed, mapping world Z to the log's Y fields, and 10
        /// points are added.
        /// </summary>
        private void CheckObjectCollision()
        {
            BaseObject item = objectManager.TestCollision(this);
            if (item != null)
            {
                item.Available = false;
                objectManager.InsertOneRandomItem();
                SystemRecorder.LogData logItem = default(SystemRecorder.LogData);
                logItem.eventType = SystemRecorder.LogType.GetItem;
                logItem.charId = charactermanagerID;
                logItem.charPosX = this.Position.X;
                logItem.charPosY = this.Position.Z;
                logItem.charSpeedX = totalRunningSpeedX;
                logItem.charSpeedY = totalRunningSpeedZ;
                systemLogger.AddLog(logItem);
                Score += 10;

            }
        }
        /// <summary>
        /// Each held pad adds 0.2 to that player's speed per frame, up to RunningSpeedMax divided
        /// by the player count; with max 10 and two players the cap is 5, reached after 25 frames.
        /// Releasing every pad sets that player's speed to 0 at once.
        /// </summary>
        private void ProcessInputDpad()
        {
            float y;
            float x;
            bool dataChanged;

            for (int c = 0; c < numOfControllingPlayers; c++)
            {
                dataChanged = false;
                y = 0;
                x = 0;
                // Up wins over down and right over left when both are held.
                if (wiimoteData[c].dpadUp)
                {
                    y = -.5f;
                    dataChanged = true;
                }
                else if (wiimoteData[c].dpadDown)
                {
                    y = .5f;
                    dataChanged = true;
                }
                if (wiimoteData[c].dpadRight)
                {
                    x = .5f;
                    dataChanged = true;
                }
                else if (wiimoteData[c].dpadLeft)
                {
                    x = -.5f;
                    dataChanged = true;
                }
                if (dataChanged)
                {
                    movingDirectionAngle[c] = Math.Atan2(y, x);
                    float tempRunningSpeed = runningSpeed[c];
                    tempRunningSpeed += .2f;
                    if (tempRunningSpeed > (RunningSpeedMax / numOfControllingPlayers))
                    {
                        tempRunningSpeed = RunningSpeedMax / numOfControllingPlayers;
                    }
                    runningSpeed[c] = tempRunningSpeed;
                    runningSpeedX[c] = runningSpeed[c] * (float)Math.Sin(movingDirectionAngle[c]);
                    runningSpeedZ[c] = runningSpeed[c] * (float)Math.Cos(movingDirectionAngle[c]);
                }
                else
                {
                    runningSpeed[c] = 0;
                    runningSpeedX[c] = 0;
                    runningSpeedZ[c] = 0;
                }
            }
            totalRunningSpeed = 0;
            totalRunningSpeedX = 0;
            totalRunningSpeedZ = 0;
            // With several players the components add up, so opposite inputs cancel; for example
            // +3 and -3 on X give 0.
            for (int i = 0; i < numOfControllingPlayers; ++i)
            {
                totalRunningSpeedX += runningSpeedX[i];
                totalRunningSpeedZ += runningSpeedZ[i];

            }
            // Squared length of the summed velocity; above 1 (a speed above 1) the character runs
            // and turns, otherwise it stands and keeps its last facing.
            float gutter= totalRunningSpeedX*totalRunningSpeedX + totalRunningSpeedZ* totalRunningSpeedZ;
            float gutterThreshold = 1f;
            if(gutter > gutterThreshold)
            {
                Direction tempdir = CalculateDirection(Math.Atan2(totalRunningSpeedX, totalRunningSpeedZ));
                if (tempdir != MovingDirection)
                {
                    MovingDirection = tempdir;
                }
                if (Action != ActionStatus.Run)
                {
                    SetAction(ActionStatus.Run);
                }
            }
            else
            {
                if (Action != ActionStatus.Stand)
                {
                    SetAction(ActionStatus.Stand);
                }
            }
        }
        /// <summary>
        /// Reads only player 0 from the shared keyboard/joystick state, with no division by player
        /// count; speed rises by 0.2 per frame up to RunningSpeedMax.
        /// </summary>
        private void ProcessInputJoystickKeyboard()
        {
            float y = 0;
            float x = 0;
            bool dataChanged = false;

            if (basicInput.DirectionLeft)
            {
                x = -1;
                dataChanged = true;
            }
            else if (basicInput.DirectionRight)
            {
                x = 1;
                dataChanged = true;
            }
            if (basicInput.DirectionUp)
            {
                y = 1;
                dataChanged = true;
            }
            else if (basicInput.DirectionDown)
            {
                y = -1;
                dataChanged = true;
            }
            if (dataChanged)
            {
                // Angle 0 points to +Z: up alone gives atan2(0, 1) = 0 (North), right alone gives
                // π/2 (East), and down alone gives π (South).
                movingDirectionAngle[0] = Math.Atan2(x, y);
                Direction tempdir = CalculateDirection(movingDirectionAngle[0]);

                if (tempdir != MovingDirection)
                {
                    MovingDirection = tempdir;
                }
                if (Action != ActionStatus.Run)
                {
                    SetAction(ActionStatus.Run);
                }
                float tempRunningSpeed = runningSpeed[0];
                tempRunningSpeed += .2f;
                if (tempRunningSpeed > RunningSpeedMax)
                {
                    tempRunningSpeed = RunningSpeedMax;
                }
                runningSpeed[0] = tempRunningSpeed;
                runningSpeedX[0] = runningSpeed[0] * (float)Math.Sin(movingDirectionAngle[0]);
                runningSpeedZ[0] = runningSpeed[0] * (float)Math.Cos(movingDirectionAngle[0]);
            }
            else
            {
                // On release only the speed magnitude is zeroed; the X/Z components keep their
                // last values, and UpdatePosition ignores them because the action is then Stand.
                if (Action != ActionStatus.Stand)
                {
                    SetAction(ActionStatus.Stand);
                    runningSpeed[0] = 0;
                }
            }
            totalRunningSpeed = runningSpeed[0];
            totalRunningSpeedX = runningSpeedX[0];
            totalRunningSpeedZ = runningSpeedZ[0];
        }
        /// <summary>
        /// Clamps each axis separately to the world rectangle. With a CharacterManager, the clamped
        /// X/Z are applied only if CanMoveHere accepts them; otherwise the whole step is dropped
        /// for this frame.
        /// </summary>
        private void UpdatePosition()
        {
            Vector3D newPosition = Position;
            float minX = world.MinX;
            float minZ = world.MinZ;
            float maxX = world.MaxX;
            float maxZ = world.MaxZ;
            float x = newPosition.X;
            float z = newPosition.Z;

            // While standing, x and z stay at the current position, so the check below tests the
            // spot the character already occupies.
            if (currentAction != ActionStatus.Stand)
            {
                x += totalRunningSpeedX;
                z += totalRunningSpeedZ;

                if (x > maxX)
                {
                    x = maxX;
                }
                else if (x < minX)
                {
                    x = minX;
                }
                if (z > maxZ)
                {
                    z = maxZ;
                }
                else if (z < minZ)
                {
                    z = minZ;
                }
           }
            if (characterManager != null)
            {
                Vector3D trialVector = new Vector3D(x, newPosition.Y, z);
                if (characterManager.CanMoveHere(trialVector, this))
                {
                    newPosition.X = x;
                    newPosition.Z = z;
                }
            }
            else
            {
                newPosition.X = x;
                newPosition.Z = z;
            }
            // Always assigned, even when unchanged, so the billboard node is kept at the logical
            // position.
            Position = newPosition;
        }
        /// <summary>
        /// Wiimote X and Z tilt give the direction and the tilt size scales speed: X 0.3, Z 0.4
        /// give size 0.5, so with max 10 the speed is 5, or 2.5 each for two players. Each player's
        /// result is capped at RunningSpeedMax.
        /// </summary>
        private void ProcessInputAccelerometer()
        {
            for (int c=0; c<numOfControllingPlayers; c++)
            { 
                float x = (float)wiimoteData[c].X;
                float y = (float)wiimoteData[c].Z;
                movingDirectionAngle[c] = Math.Atan2(x, y);

                float tempRunningSpeed = (float)(Math.Sqrt(x * x + y * y) * runningSpeedMax);
                tempRunningSpeed /= numOfControllingPlayers;
                if (tempRunningSpeed > runningSpeedMax)
                {
                    tempRunningSpeed = runningSpeedMax;
                }
                runningSpeedX[c] = tempRunningSpeed * (float)Math.Sin(movingDirectionAngle[c]);
                runningSpeedZ[c] = tempRunningSpeed * (float)Math.Cos(movingDirectionAngle[c]);
                runningSpeed[c] = tempRunningSpeed;
            }
            totalRunningSpeed=0;
            totalRunningSpeedX = 0;
            totalRunningSpeedZ = 0;
            for (int i = 0; i < numOfControllingPlayers; ++i)
            {
                totalRunningSpeedX += runningSpeedX[i];
                totalRunningSpeedZ += runningSpeedZ[i];

            }
            // Facing is recalculated every frame, even below the run threshold; with no tilt,
            // Math.Atan2(0, 0) returns 0, which maps to North.
            Direction tempdir = CalculateDirection(Math.Atan2(totalRunningSpeedX, totalRunningSpeedZ));
            if (tempdir != MovingDirection)
            {
                MovingDirection = tempdir;
            }
            float gutter = totalRunningSpeedX * totalRunningSpeedX + totalRunningSpeedZ * totalRunningSpeedZ;
            float gutterThreshold = 1f;
            if (gutter > gutterThreshold)
            {
                if (Action != ActionStatus.Run)
                {
                    SetAction(ActionStatus.Run);
                }
            }
            else
            {
                if (Action != ActionStatus.Stand)
                {
                    SetAction(ActionStatus.Stand);
                }
            }

        }
        /// <summary>
        /// Each player steers toward where their cursor meets the ground; holding the button sets
        /// the speed from the squared distance to the cursor. A missing cursor or a released button
        /// gives speed 0.
        /// </summary>
        private void ProcessInputCursor()
        {
            float maxBoardSize = 160000f; // 400*400
            for (int c = 0; c < numOfControllingPlayers; c++)
            {
                if (cursorData[c].Available && cursorData[c].Available3D)
                {
                    Vector3D Position3D = cursorData[c].Position3D;
                    float a = Position3D.X - Position.X;
                    float b = Position3D.Z - Position.Z;
                    movingDirectionAngle[c] = Math.Atan2(a, b);
                    if (cursorData[c].ButtonPressed)
                    {
                        float distsq = (a * a + b * b);
                        // Speed grows with the squared distance: with max 10 and one player, 200
                        // units away gives 40000/160000*10 = 2.5. At 100 units the result is
                        // 0.625, raised to the floor of 2, and the floor is applied after dividing
                        // by the player count.
                        float tempRunningSpeed = distsq / maxBoardSize * RunningSpeedMax;
                        tempRunningSpeed /= numOfControllingPlayers;
                        if (tempRunningSpeed > RunningSpeedMax)
                        {
                            tempRunningSpeed = RunningSpeedMax;
                        }
                        else if (tempRunningSpeed < 2)
                        {
                            tempRunningSpeed = 2;
                        }
                        runningSpeedX[c] = tempRunningSpeed * (float)Math.Sin(movingDirectionAngle[c]);
                        runningSpeedZ[c] = tempRunningSpeed * (float)Math.Cos(movingDirectionAngle[c]);
                        runningSpeed[c] = tempRunningSpeed;
                    }
                    else
                    {
                        runningSpeed[c] = 0;
                        runningSpeedX[c] = 0;
                        runningSpeedZ[c] = 0;
                    }
                }
                else
                {
                    runningSpeed[c] = 0;
                    runningSpeedX[c] = 0;
                    runningSpeedZ[c] = 0;
                }
            }
            totalRunningSpeed = 0;
            totalRunningSpeedX = 0;
            totalRunningSpeedZ = 0;
            for (int i = 0; i < numOfControllingPlayers; ++i)
            {
                totalRunningSpeedX += runningSpeedX[i];
                totalRunningSpeedZ += runningSpeedZ[i];

            }
            Direction tempdir = CalculateDirection(Math.Atan2(totalRunningSpeedX, totalRunningSpeedZ));
            if (tempdir != MovingDirection)
            {
                MovingDirection = tempdir;
            }
            float gutter = totalRunningSpeedX * totalRunningSpeedX + totalRunningSpeedZ * totalRunningSpeedZ;
            float gutterThreshold = 1;
            if (gutter > gutterThreshold)
            {
                if (Action != ActionStatus.Run)
                {
                    SetAction(ActionStatus.Run);
                }
            }
            else
            {
                if (Action != ActionStatus.Stand)
                {
                    SetAction(ActionStatus.Stand);
                }
            }
        }

        /// <summary>
        /// Binds players to consecutive input slots starting at newInputID: InputID 2 with three
        /// players gives slots 2, 3 and 4. Cursors are looked up only if the source is WiimoteIR at
        /// the time of the call.
        /// </summary>
        private void SetInputID(int newInputID)
        {
            InputManager tempWiimoteManager = Game.WiimoteManager;
            for (int i = 0; i < numOfControllingPlayers; ++i)
            {
                int tempInputId = newInputID + i;
                inputId[i] = tempInputId;
                wiimoteData[i] = tempWiimoteManager.GetWiimoteData(tempInputId);
            }
            CursorManager cursorManager = Game.CursorManager;
            if (inputDataSource == InputManager.InputSourceType.WiimoteIR)
            {
                for (int i = 0; i < numOfControllingPlayers; ++i)
                {

                    cursorData[i] = cursorManager.GetCursorData(inputId[i]);
                }
            }
        }

        /// <summary>
        /// Maps an angle measured from +Z toward +X (0 = North, π/2 = East, ±π = South) to one of
        /// eight 45° sectors centred on the compass points, with boundaries at 22.5°, 67.5°, 112.5°
        /// and 157.5°. For example, 1.0 rad (about 57°) gives NorthEast.
        /// </summary>
        private Direction CalculateDirection(double angleRad)
        {
            Direction tempdir = Direction.South;
            double sectorAngle = Math.PI / 4;
            double halfSectorAngle = sectorAngle / 2.0;
            if (angleRad > -halfSectorAngle)
            {
                if (angleRad < (halfSectorAngle))
                {
                    tempdir = Direction.North;
                }
                else if (angleRad < (halfSectorAngle + sectorAngle))
                {
                    tempdir = Direction.NorthEast;
                }
                else if (angleRad < (5 * halfSectorAngle))
                {
                    tempdir = Direction.East;
                }
                else if (angleRad < (Math.PI - halfSectorAngle))
                {
                    tempdir = Direction.SouthEast;
                }
                else
                {
                    tempdir = Direction.South;
                }
            }
            else
            {
                // Negative angles are mirrored onto the West side; exactly -22.5° falls here and,
                // not being below 22.5°, gives NorthWest.
                angleRad = -angleRad;
                if (angleRad < (halfSectorAngle))
                {
                    tempdir = Direction.North;
                }
                else if (angleRad < (halfSectorAngle + sectorAngle))
                {
                    tempdir = Direction.NorthWest;
                }
                else if (angleRad < (5 * halfSectorAngle))
                {
                    tempdir = Direction.West;
                }
                else if (angleRad < (Math.PI - halfSectorAngle))
                {
                    tempdir = Direction.SouthWest;
                }
                else
                {
                    tempdir = Direction.South;
                }
            }
            return tempdir;
        }
    }
}

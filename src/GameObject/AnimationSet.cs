/*
 * Holds one sprite animation as eight rows of textures, one row per direction, each with the same
 * frame count, and steps the current frame once every few updates. The owner calls Init, then
 * LoadSprites, then Update each frame and GetTexture to draw. Setting Direction switches which row
 * GetTexture reads without changing the frame index.
 */
using IrrlichtNETCP;

namespace Garmelia.FinderKeeperServer.GameObject
{
    class AnimationSet
    {
        /// <summary>
        /// Number of rows in the sprite table. LoadSprites expects this many groups of frames in
        /// its file list.
        /// </summary>
        int NumOfDirections = 8;
        
        
        Texture[][] sprites;
        int numOfFrames;
        int currentFrame;
        BaseObject.Direction currentDirectionConst; // immediate access
        /// <summary>
        /// Row index, derived from the direction by the Direction setter.
        /// </summary>
        int currentDirectionSet; // modified by currentDirectionConst
        int frameDelay;
        int frameTickCounter;
        bool isLoop;
        bool isPaused;

        public BaseObject.Direction Direction
        {
            get
            {
                return currentDirectionConst;
            }
            set
            {
                currentDirectionConst = value;
                // Direction values are treated as 1-based, so the row is the value minus one.
                currentDirectionSet = (byte)currentDirectionConst - 1;
            }

        }
                
        public int FrameDelay
        {
            get
            {
                return frameDelay;
            }
            set
            {
                frameDelay = value;
                // Lowering the delay below the ticks already counted caps the counter, so the next
                // Update advances at once.
                if (frameTickCounter > value)
                {
                    frameTickCounter = value;
                }
            }
        }

        public bool Pause
        {
            get
            {
                return isPaused;
            }
            set
            {
                isPaused = value;
            }
        }
        
        public bool LoopMode
        {
            get
            {
                return isLoop;
            }

            set
            {
                isLoop = value;
            }
        }

        public int CurrentFrame
        {

            get
            {
                return currentFrame;
            }

            set
            {
                currentFrame = value;
                // Only the upper end is clamped: a value past the end becomes the last frame,
                // while a negative value is kept.
                if (currentFrame >= numOfFrames)
                {
                    currentFrame = numOfFrames - 1;
                }
            }
        }
        
        public int Init()
        {

            sprites = new Texture[NumOfDirections][];
            numOfFrames = 0;
            // -1 marks that no frame exists yet; LoadSprites resets it to 0.
            currentFrame = -1;
            Direction = BaseObject.Direction.South;

            isLoop = true;
            frameTickCounter = 0;  

            return 0;
        }

        public int LoadSprites(int numOfFrames, string[] fileList)
        {
            // 8 directions with numOfFrames frames
            DeInitSpriteList();
            sprites = new Texture[NumOfDirections][];
            VideoDriver videoDriver = Game.VideoDriver;

            for (int i = 0; i < NumOfDirections; i++)
            {
                sprites[i] = new Texture[numOfFrames];
                for (int j = 0; j < numOfFrames; j++)
                {
                    // Names are read direction by direction. With 4 frames, row 2, frame 1 comes
                    // from fileList[2*4+1] = fileList[9], so the list needs at least 8 ×
                    // numOfFrames entries.
                    sprites[i][j] = videoDriver.GetTexture(fileList[i * numOfFrames + j]);
                }
            }

            this.numOfFrames = numOfFrames;

            Direction = BaseObject.Direction.South;
            Reset();

            return 0;
        }

        public int DeInit()
        {
            DeInitSpriteList();
            return 0;
        }

        private void DeInitSpriteList()
        {
            for (int i = 0; i < NumOfDirections; i++)
            {
                // Before the first load, numOfFrames is 0 and the rows are null, so inner clearing
                // is skipped. Init must already have created the outer array.
                if (numOfFrames > 0)
                {
                    for (int j = 0; j < sprites[i].Length; j++)
                    {
                        sprites[i][j] = null;
                    }
                }
                sprites[i] = null;
            }

            sprites = null;
        }

        public int Update()
        {
            if (!isPaused)
            {
                // Counts ticks up to frameDelay and advances on the following update. With
                // frameDelay 2 the frame changes every third update; with 0, every update.
                if (frameTickCounter >= frameDelay)
                {
                    NextFrame();
                    frameTickCounter = 0;
                }
                else
                {
                    frameTickCounter++;
                }
            }
            return 0;
        }

        public Texture GetTexture()
        {
            return sprites[currentDirectionSet][currentFrame];
        }

        public void NextFrame()
        {
            currentFrame++;
            // At the end, a looping set wraps to frame 0 and a one-shot set stays on its last
            // frame.
            if (currentFrame >= numOfFrames)
            {
                if (isLoop)
                {
                    currentFrame = 0;
                }
                else
                {
                    currentFrame = numOfFrames - 1;
                }
            }

            frameTickCounter = 0;
        }

        public int Reset()
        {
            currentFrame = 0;
            frameTickCounter = 0;
            return 0;
        }
    }
}

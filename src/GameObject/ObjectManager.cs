/*
 * Keeps a fixed pool of 200 objects that are all built once in Init, and tracks which slots are in
 * use through each object's Available flag instead of allocating new objects. Reset frees every
 * slot, reads the world bounds into a rectangle and places 8 objects at random points inside it.
 * InsertOneRandomItem fills a free slot using a search that resumes where the last one stopped.
 * Update and Render visit only the slots in use, and TestCollision returns the first slot in use
 * that the given object hits. Init must run first, and Reset must run before any insert, because
 * Reset fills the rectangle.
 */
using System;
using IrrlichtNETCP;

namespace Garmelia.FinderKeeperServer.GameObject
{
    class ObjectManager
    {
        #region Constants


        /// <summary>
        /// Every loop over the pool uses this as its bound, and after Init no slot is null until
        /// Deinit.
        /// </summary>
        protected const int MaxNumOfObjects = 200;
        protected const int MaxActiveObjects = 10;

        protected BaseObject[] listOfObjects;
        
        /// <summary>
        /// Holds the index just past the slot handed out last, so the next search starts there
        /// rather than at zero.
        /// </summary>
        private int lastSearchIndex;        
        /// <summary>
        /// X spans the world's MinX to MaxX, and Y spans its MinZ to MaxZ.
        /// </summary>
        private Rect objectArea;
        private Random randomGenerator;

        #endregion
        #region Methods
        
        
        
        #region IGameComponent

        public int Init()
        {
            // Slots start unavailable, so an insert only sets a position and a flag.
            listOfObjects = new BaseObject[MaxNumOfObjects];
            BaseObject sampleObject;
            for (int i = 0; i < MaxNumOfObjects; i++)
            {
                sampleObject = new SimpleObject();
                sampleObject.Init();
                sampleObject.Available = false;
                listOfObjects[i] = sampleObject;
            }

            randomGenerator = new Random();
            lastSearchIndex = 0;

            return 0;
        }

        public int Deinit()
        {
            for (int i = 0; i < MaxNumOfObjects; i++)
            {
                listOfObjects[i].Deinit();
                listOfObjects[i] = null;
            }

            listOfObjects = null;

            return 0;
        }

        public int Reset()
        {
            const int firstSpawnAmount = 4;
            // 4 * 2 = 8 objects placed per reset.
            int insertCount = firstSpawnAmount * 2;
            BaseObject oneObject;

            // Every slot is freed first, so the inserts below start from an empty pool.
            for(int i = 0; i < MaxNumOfObjects; i++)
            {
                oneObject = listOfObjects[i];
                oneObject.Available = false;
                oneObject.Reset();
            }

            // The float bounds are truncated to int, and world Z maps to the rectangle's Y.
            objectArea = new Rect((int)Game.WorldManager.MinX, (int)Game.WorldManager.MinZ,
                                    (int)Game.WorldManager.MaxX, (int)Game.WorldManager.MaxZ);

            //Insert First object!
            for (int i = 0; i < insertCount; i++)
            {
                InsertOneRandomItem();
            }
            
            return 0;
        }

        #endregion
        #region Private Method


        /// <summary>
        /// Returns a free slot index, or -1 when none is free. For example, if lastSearchIndex is
        /// 199 and slot 199 is busy, the first pass fails, j restarts at 0, slot 0 is found,
        /// lastSearchIndex becomes 1, and 0 is returned.
        /// </summary>
        private int GetFreeObjectIndex()
        {
            bool getFreeObject      = false;
            bool backToStart        = false;
            bool reSearchAllArray   = false;

            int j = this.lastSearchIndex;

            while (!backToStart)
            {
                while (j < MaxNumOfObjects && !getFreeObject)
                {
                    getFreeObject = !listOfObjects[j].Available;
                    j++;
                }

                if (getFreeObject)
                {
                    // The inner loop's increment leaves j one past the free slot, so j is saved as
                    // the next start and then stepped back.
                    this.lastSearchIndex = j;
                    j--;
                    backToStart = true;
                }
                else
                {
                    if (!reSearchAllArray)
                    {
                        j = 0;
                        reSearchAllArray = true;
                    }
                    else
                    {
                        backToStart = true;
                        // Both passes found nothing, so -1 tells the caller the pool is full.
                        j = -1;
                    }
                }
            }

            return j;
        }
        #endregion
        #region IObjectManager

        public int InsertOneRandomItem()
        {
            int index = GetFreeObjectIndex();

            // When the pool is full, nothing is placed and -1 is returned.
            if (index > -1)
            {

                BaseObject oneObject = listOfObjects[index];
                Vector3D oneObjectPosition = oneObject.Position;
                // Random.Next excludes its upper bound, so MaxX and MaxZ themselves are never
                // picked. Y keeps the object's existing value.
                oneObjectPosition.X = randomGenerator.Next(objectArea.UpperLeftCorner.X, objectArea.LowerRightCorner.X);
                oneObjectPosition.Z = randomGenerator.Next(objectArea.UpperLeftCorner.Y, objectArea.LowerRightCorner.Y);

                // The edited position is assigned back through the property.
                oneObject.Position = oneObjectPosition;
                oneObject.Available = true;
                oneObject.Reset();
            }

            return index;
        }

        #endregion
        #region IUpdatableObject

        public int Update()
        {
            BaseObject oneObject;
            for (int i = 0; i < MaxNumOfObjects; i++)
            {
                oneObject = listOfObjects[i];
                if (oneObject.Available)
                    oneObject.Update();
            }

            return 0;
        }

        #endregion
        #region IRenderableObject

        public int Render()
        {
            BaseObject oneObject;
            for (int i = 0; i < MaxNumOfObjects; i++)
            {
                oneObject = listOfObjects[i];
                if (oneObject.Available)
                    oneObject.Render();
            }

            return 0;
        }
        
        #endregion
        #region Public Method

        /// <summary>
        /// Skips slots that are not in use and the tested object itself, then stops at the first
        /// hit.
        /// </summary>
        public BaseObject TestCollision(BaseObject testObject)
        {
            BaseObject collisionObject = null;
            bool isCollide = false;
            int j = 0;
            int tot = listOfObjects.Length;
            while (j < tot && !isCollide)
            {
                collisionObject = listOfObjects[j];
                
                if (collisionObject.Available && !object.ReferenceEquals(collisionObject, testObject))
                    isCollide = testObject.IsCollide(collisionObject);
                j++;
            }

            // Without a hit, collisionObject still holds the last slot scanned, so it is cleared
            // to null.
            if (!isCollide)
                collisionObject = null;

            return collisionObject;
        }
        #endregion
        #endregion

    }
}

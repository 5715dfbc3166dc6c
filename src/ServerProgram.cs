/*
 * Entry point: initialises the game, runs its loop only if Init returned 0, and calls Deinit
 * afterwards, including when Init fails.
 */
using System;

namespace Garmelia.FinderKeeperServer {

    class ServerProgram  {
        [STAThread]
        static void Main(string[] args)
        { 
            Game mGame = new Game();
            int result;
        
            result = mGame.Init();
                
            if (result == 0) {  
                result = mGame.Loop();
            }
            
            mGame.Deinit();
        }        
        
    }
}

// Stand-in for Stardew Valley 1.6's cutscene minigames and path finding: the members the cutscene driver names, no gameplay.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace StardewValley.Minigames {
    public interface IMinigame {
        void receiveKeyPress(Keys k);
    }

    public class AbigailGame : IMinigame {
        public static bool playingWithAbigail, onStartMenu;
        public static int startTimer;
        public NPC? abigail;
        /// <summary>
        /// Key presses do nothing in this stub, whereas the game's arcade minigame acts on them.
        /// </summary>
        public void receiveKeyPress(Keys k) { }
    }

    public class RobotBlastoff : IMinigame {
        public Vector2 robotPosition;
        public void receiveKeyPress(Keys k) { }
    }

    public class PlaneFlyBy : IMinigame {
        public Vector2 robotPosition;
        public void receiveKeyPress(Keys k) { }
    }

    public class HaleyCowPictures : IMinigame { public void receiveKeyPress(Keys k) { } }
    public class MaruComet : IMinigame { public void receiveKeyPress(Keys k) { } }
    public class FantasyBoardGame : IMinigame { public void receiveKeyPress(Keys k) { } }
}

namespace StardewValley.Pathfinding {
    public class PathNode {
        public int x, y;
    }

    public class PathFindController {
        public delegate bool isAtEnd(PathNode currentNode, Point endPoint, GameLocation location, Character c);
        private readonly Character character;
        public Stack<Point> pathToEndPoint;
        public PathFindController(Stack<Point> pathToEndPoint, GameLocation location, Character c, Point endPoint) {
            this.pathToEndPoint = pathToEndPoint;
            character = c;
        }
        /// <summary>The stand-in has no walkable map data, so it finds no path.</summary>
        public static Stack<Point>? findPath(Point startPoint, Point endPoint, isAtEnd endPointFunction, GameLocation location, Character character, int limit) => null;
        protected void moveCharacter(GameTime time) {
            // Moves the character straight to the next tile's pixel position at 64 pixels per
            // tile, whereas the game's controller walks it there over several frames.
            if (pathToEndPoint.TryPop(out var next)) character.Position = new Vector2(next.X * 64, next.Y * 64);
        }
    }
}

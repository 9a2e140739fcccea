using Holo.Virtual.Users;

namespace Holo.Virtual.Rooms.Games
{
    /// <summary>
    /// A user in a game, as a player of a team or as a spectator, and its ball in the arena.
    /// </summary>
    internal class gamePlayer
    {
        internal readonly virtualUser User;
        internal Game Game;
        /// <summary>The user's unit in the lobby room.</summary>
        internal readonly int roomUID;
        internal int teamID = -1;

        internal bool inGame;
        internal bool isSpectator;
        internal bool inArena;
        internal bool enteringGame;
        internal bool clickedRestart;
        internal bool walkingAllowed;
        internal bool hasNextStep;

        internal int objectID = -1;
        internal int X;
        internal int Y;
        internal int Z;
        internal int Rotation;
        internal int nextX;
        internal int nextY;
        internal int goalX = -1;
        internal int goalY = -1;
        internal int Score;
        /// <summary>Stuns so far; a stun's timer ends it only while no newer one came.</summary>
        internal int stunCount;
        /// <summary>Uses of a timed power so far, likewise.</summary>
        internal int powerCount;
        internal bbBallState ballState = bbBallState.Normal;
        /// <summary>The opponent whose colour this ball paints, set by a Harlequin.</summary>
        internal gamePlayer colouringFor;
        internal Game.bbPowerup heldPowerup;

        internal gamePlayer(virtualUser User, int roomUID)
        {
            this.User = User;
            this.roomUID = roomUID;
        }

        /// <summary>The team whose colour the ball paints.</summary>
        internal int colourTeamID
        {
            get { return colouringFor != null ? colouringFor.teamID : teamID; }
        }

        /// <summary>The user who gets the points of the tiles the ball paints.</summary>
        internal int scoringUserID
        {
            get { return colouringFor != null ? colouringFor.User.userID : User.userID; }
        }

        internal void stopWalking()
        {
            goalX = -1;
            goalY = -1;
            hasNextStep = false;
        }
    }
}

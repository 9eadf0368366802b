/*
 * Declares nested state enums for WorldGame that cover online room setup, battle turn flow, in-app
 * and mandatory update checks, and tactical battle phases; some members are aliases that share
 * another member's value.
 */
using System.Security.Cryptography;
using Unity.Netcode;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Multiplayer;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        private enum OnlineConnectSubState : int
        {
            SelectAction = 0,
            CreateRoom = 1,
            JoinRoom = 2
        }

        /// <summary>
        /// The aliases share values: ChooseDefense equals DefenderPreRoll (1), and the rest equal
        /// PreRoll (0). Comparisons cannot tell Timing from Aiming, and a switch listing two
        /// aliases of one value will not compile.
        /// </summary>
        public enum BattleFlowState : int
        {
            PreRoll = 0,
            DefenderPreRoll = 1,
            Rolling = 2,
            Result = 3,
            AttackerPreRoll = PreRoll,
            Timing = PreRoll,
            Aiming = PreRoll,
            ChooseAttack = PreRoll,
            ChooseDefense = DefenderPreRoll,
            SelectTarget = PreRoll
        }

        public enum InAppUpdateState : int
        {
            None = 0,
            Downloading = 1,
            Verifying = 2,
            Installing = 3,
            Restarting = 4,
            Failed = 5
        }

        public enum MandatoryUpdateState : int
        {
            Checking = 0,
            UpToDate = 1,
            UpdateRequired = 2,
            CheckFailed = 3
        }

        public enum TacticalBattleSubState : int
        {
            Setup = 0,
            Battle = 1,
            Result = 2
        }

        /// <summary>
        /// Unnumbered members count up from None = 0, so Windup is 1 and HoldingResult is 5.
        /// Hidden, Idle and NotStarted all equal None.
        /// </summary>
        public enum TacticalClashVisualPhase : int
        {
            None,
            Windup,
            Strike,
            Impact,
            Resolve,
            HoldingResult,
            Hidden = None,
            Idle = None,
            NotStarted = None
        }
    }
}

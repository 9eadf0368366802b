/*
 * Manages opt-in update notifications as a single persistent MonoBehaviour. It tracks notification
 * permission, whether the user wants notifications and the state of a topic subscription, and it
 * filters incoming update messages before raising OnValidUpdateMessageReceived. Every change of
 * intent goes through ScheduleCoordinator, which bumps a sequence number and starts
 * RunCoordinator. That routine first runs the initialization step and then either SubscribeTask or
 * UnsubscribeTask, and each step drops its result once the sequence number has moved on. Routines
 * run as Unity coroutines in play mode and are advanced by hand through StepCoroutinesForTest
 * otherwise, while static hooks let tests replace the initialization, subscription and permission
 * outcomes.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace BraleMex
{
    public class UpdateNotificationService : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake to the first live instance and cleared in OnDestroy only by that same
        /// instance.
        /// </summary>
        public static UpdateNotificationService Instance { get; set; }

        public const string TopicName = "dunyaklasik_updates";
        public const string NotificationChannelId = "dunyaklasik_updates";
        public const string NotificationChannelName = "Dunya Klasik Güncellemeleri";
        public const string NotificationChannelDesc = "Yeni sürüm ve güncelleme duyuruları";
        /// <summary>
        /// PlayerPrefs key set to 1 once the permission request has run; it decides whether to
        /// prompt and how permission is read in simulated prompt mode.
        /// </summary>
        public const string PrefKeyPrompted = "HasPromptedNotificationPermission";

        private GamePreferences m_Preferences;
        /// <summary>
        /// Incremented by each ScheduleCoordinator call; every coordinator and task carries the
        /// value it started with and abandons its work once this has moved on, so only the newest
        /// request writes status.
        /// </summary>
        private int m_ActionSequence;
        /// <summary>
        /// Drained in Update, so queued actions run on Unity's main thread.
        /// </summary>
        private readonly ConcurrentQueue<Action> m_MainThreadQueue = new ConcurrentQueue<Action>();
        private bool m_DesiredEnabled = true;
        private bool m_FirebaseInitialized;
        /// <summary>
        /// Handle and enumerator of the current coordinator; the enumerator is kept separately
        /// because outside play mode there is no Coroutine handle and the routine lives only in the
        /// tracked list.
        /// </summary>
        private Coroutine m_ActiveCoordinator;
        private IEnumerator m_ActiveCoordinatorRoutine;


        public enum PermissionState { NotDetermined = 0, Granted = 1, Denied = 2 }
        public enum SubscriptionState { Unsubscribed = 0, Subscribing = 1, Subscribed = 2, Unsubscribing = 3, Failed = 4 }

        public PermissionState PermissionStatus { get; private set; } = PermissionState.NotDetermined;
        public SubscriptionState SubscriptionStatus { get; private set; } = SubscriptionState.Unsubscribed;
        public bool IsSubscribed => SubscriptionStatus == SubscriptionState.Subscribed;
        public string LastMessageTitle { get; private set; } = "";
        public string LastMessageBody { get; private set; } = "";
        public string LastReleaseId { get; private set; } = "";
        public int LastBuildCode { get; private set; }
        public string LastError { get; private set; } = "";

        public event Action<string, string, string, int> OnValidUpdateMessageReceived;

        public bool DesiredEnabled => m_DesiredEnabled;
        public bool IsFirebaseInitialized => m_FirebaseInitialized;
        public int CurrentActionSequence => m_ActionSequence;

        // ── Test Hooks ──
        public static bool s_SimulateAndroidPrompt = false;
        /// <summary>
        /// Static, so shared by all instances and kept until ResetForTest clears them; a non-null
        /// hook replaces the matching default step.
        /// </summary>
        public static Func<bool> s_SimulateDependencyFault = null;
        public static Func<bool> s_SimulatePermissionRequestException = null;
        public static Func<Task> s_CustomSubscribeTask = null;
        public static Func<Task> s_CustomUnsubscribeTask = null;
        public static Func<Task> s_CustomInitializeTask = null;
        public static Func<IEnumerator> s_CustomSubscribeHook = null;
        public static Func<IEnumerator> s_CustomUnsubscribeHook = null;
        public static Func<IEnumerator> s_CustomInitializeHook = null;
        public static int s_UnsubscribeCallCount = 0;
        public static int s_SubscribeCallCount = 0;

        /// <summary>
        /// Routines started through StartTrackedCoroutine; outside play mode StepCoroutinesForTest
        /// advances them by hand.
        /// </summary>
        private readonly List<IEnumerator> m_ActiveRoutinesForTest = new List<IEnumerator>();

        private void Awake()
        {
            // A second instance destroys its own GameObject, leaving the existing singleton in
            // place.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            // DontDestroyOnLoad only applies in play mode, so edit-mode instances skip it.
            if (Application.isPlaying)
            {
                DontDestroyOnLoad(gameObject);
            }
        }

        private void Update()
        {
            // Runs every queued action this frame; an exception is logged and the loop goes on
            // with the next action.
            while (m_MainThreadQueue.TryDequeue(out var action))
            {
                try
                {
                    action?.Invoke();
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[UpdateNotificationService] Main thread action error: " + ex.Message);
                }
            }
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// On regaining focus the permission may have changed outside the app, so it is re-read; a
        /// failed subscription is always retried, and a wanted but inactive one is retried when
        /// permission is granted.
        /// </summary>
        public void OnApplicationFocus(bool hasFocus)
        {
            if (hasFocus)
            {
                UpdatePermissionStatusFromSystem();
                if (SubscriptionStatus == SubscriptionState.Failed ||
                    (m_DesiredEnabled && PermissionStatus == PermissionState.Granted && SubscriptionStatus != SubscriptionState.Subscribed))
                {
                    ScheduleCoordinator();
                }
            }
        }

        public void Initialize(GamePreferences preferences)
        {
            m_Preferences = preferences;
            // Null preferences default to notifications enabled.
            m_DesiredEnabled = preferences == null || preferences.updateNotificationsEnabled;
            UpdatePermissionStatusFromSystem();
            ScheduleCoordinator();
        }

        /// <summary>
        /// Unlike Initialize this starts no coordinator, and null preferences keep the current
        /// desired flag; the change takes effect at the next ScheduleCoordinator.
        /// </summary>
        public void SyncPreferences(GamePreferences preferences)
        {
            m_Preferences = preferences;
            if (preferences != null)
            {
                m_DesiredEnabled = preferences.updateNotificationsEnabled;
            }
        }

        /// <summary>
        /// Writes the choice into the preferences object as well as the local flag, then
        /// reschedules so the subscription follows it.
        /// </summary>
        public void SetNotificationsEnabled(bool enabled)
        {
            m_DesiredEnabled = enabled;
            if (m_Preferences != null)
            {
                m_Preferences.updateNotificationsEnabled = enabled;
            }
            ScheduleCoordinator();
        }

        public void RetryCoordinator()
        {
            ScheduleCoordinator();
        }

        /// <summary>
        /// Returns instance and static test state to defaults; tracked routines and coordinator
        /// references are dropped from the list and not stepped further.
        /// </summary>
        public void ResetForTest()
        {
            m_FirebaseInitialized = false;
            m_DesiredEnabled = true;
            m_ActionSequence = 0;
            SubscriptionStatus = SubscriptionState.Unsubscribed;
            PermissionStatus = PermissionState.NotDetermined;
            LastError = "";

            s_SimulateAndroidPrompt = false;
            s_SimulateDependencyFault = null;
            s_SimulatePermissionRequestException = null;
            s_CustomSubscribeTask = null;
            s_CustomUnsubscribeTask = null;
            s_CustomInitializeTask = null;
            s_CustomSubscribeHook = null;
            s_CustomUnsubscribeHook = null;
            s_CustomInitializeHook = null;
            s_UnsubscribeCallCount = 0;
            s_SubscribeCallCount = 0;

            m_ActiveRoutinesForTest.Clear();
            m_ActiveCoordinatorRoutine = null;
            m_ActiveCoordinator = null;
        }

        /// <summary>
        /// Exposes the unsubscribe and subscribe steps with a chosen sequence number, so a test can
        /// pass a stale number and see the step do nothing.
        /// </summary>
        public IEnumerator RunUnsubscribeTaskForTest(int seq)
        {
            return UnsubscribeTask(seq);
        }

        public IEnumerator RunSubscribeTaskForTest(int seq)
        {
            return SubscribeTask(seq);
        }

        /// <summary>
        /// In play mode Unity runs the routine and the returned handle can be yielded to wait for
        /// it. Outside play mode the routine is advanced once at once and kept for
        /// StepCoroutinesForTest only if it has not finished; null is returned, so a caller
        /// yielding it does not wait, which is why RunCoordinator polls status after each step.
        /// </summary>
        private Coroutine StartTrackedCoroutine(IEnumerator routine)
        {
            if (routine == null) return null;
            if (Application.isPlaying)
            {
                m_ActiveRoutinesForTest.Add(routine);
                return StartCoroutine(routine);
            }
            else
            {
                if (routine.MoveNext())
                {
                    m_ActiveRoutinesForTest.Add(routine);
                }
                return null;
            }
        }

        /// <summary>
        /// Stops the Unity coroutine if there is one and removes the enumerator from the tracked
        /// list, so neither play nor edit mode keeps advancing a superseded coordinator.
        /// </summary>
        private void StopTrackedCoordinator()
        {
            if (m_ActiveCoordinator != null)
            {
                StopCoroutine(m_ActiveCoordinator);
                m_ActiveCoordinator = null;
            }
            if (m_ActiveCoordinatorRoutine != null)
            {
                m_ActiveRoutinesForTest.Remove(m_ActiveCoordinatorRoutine);
                m_ActiveCoordinatorRoutine = null;
            }
        }

        public void StepCoroutinesForTest()
        {
            // Walks backwards so removing a finished routine does not skip the next one; the
            // bounds check covers routines removed while another was advancing, for example by
            // StopTrackedCoordinator. A routine that throws is logged and treated as finished.
            for (int i = m_ActiveRoutinesForTest.Count - 1; i >= 0; i--)
            {
                if (i < m_ActiveRoutinesForTest.Count)
                {
                    var routine = m_ActiveRoutinesForTest[i];
                    bool active = false;
                    try
                    {
                        active = routine.MoveNext();
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning("[UpdateNotificationService] StepCoroutinesForTest error: " + ex?.ToString());
                        active = false;
                    }

                    if (!active)
                    {
                        m_ActiveRoutinesForTest.Remove(routine);
                    }
                }
            }
        }

        /// <summary>
        /// Example: with the sequence at 3, a call makes it 4, stops the run for 3 and starts one
        /// for 4; any task still holding 3 then returns without setting status.
        /// </summary>
        private void ScheduleCoordinator()
        {
            m_ActionSequence++;
            int seq = m_ActionSequence;

            StopTrackedCoordinator();

            m_ActiveCoordinatorRoutine = RunCoordinator(seq);
            m_ActiveCoordinator = StartTrackedCoroutine(m_ActiveCoordinatorRoutine);
        }

        private IEnumerator RunCoordinator(int seq)
        {
            // Permission is re-read first, though the branch chosen below depends only on the
            // desired flag and initialization.
            UpdatePermissionStatusFromSystem();

            if (!m_FirebaseInitialized)
            {
                var initRoutine = InitializeFirebaseTask(seq);
                yield return StartTrackedCoroutine(initRoutine);

                // Polls because outside play mode the yield above does not wait; the loop ends on
                // success or on Failed, which the initialization step sets on a fault.
                while (!m_FirebaseInitialized && SubscriptionStatus != SubscriptionState.Failed)
                {
                    yield return null;
                }

                // Either a newer request has taken over or initialization failed; both stop this
                // run before it touches the subscription.
                if (seq != m_ActionSequence) yield break;
                if (!m_FirebaseInitialized) yield break;
            }

            if (m_DesiredEnabled)
            {
                var subRoutine = SubscribeTask(seq);
                yield return StartTrackedCoroutine(subRoutine);
                
                // Waits for the subscribe step to leave Subscribing, unless a newer request has
                // started and now owns the status.
                while (seq == m_ActionSequence && SubscriptionStatus == SubscriptionState.Subscribing)
                {
                    yield return null;
                }
            }
            else
            {
                var unsubRoutine = UnsubscribeTask(seq);
                yield return StartTrackedCoroutine(unsubRoutine);
                
                // Same wait for the unsubscribe step to leave Unsubscribing.
                while (seq == m_ActionSequence && SubscriptionStatus == SubscriptionState.Unsubscribing)
                {
                    yield return null;
                }
            }
        }

        private IEnumerator InitializeFirebaseTask(int seq)
        {
            if (m_FirebaseInitialized) yield break;

            // A simulated dependency fault marks the subscription Failed, which also ends the
            // coordinator's wait loop for initialization.
            if (s_SimulateDependencyFault != null && s_SimulateDependencyFault())
            {
                SubscriptionStatus = SubscriptionState.Failed;
                LastError = "Simüle Firebase bağımlılık hatası (IsFaulted=true, Task.Result okunmadı)";
                yield break;
            }

            if (s_CustomInitializeHook != null)
            {
                yield return StartTrackedCoroutine(s_CustomInitializeHook());
                // Checked after the hook finishes, so a superseded run does not mark
                // initialization done.
                if (seq != m_ActionSequence) yield break;
                m_FirebaseInitialized = true;
                yield break;
            }

            if (s_CustomInitializeTask != null)
            {
                Task initTask = s_CustomInitializeTask();
                if (initTask != null)
                {
                    while (!initTask.IsCompleted)
                    {
                        yield return null;
                    }

                    if (seq != m_ActionSequence) yield break;

                    // A faulted or canceled task leaves initialization false and records the
                    // innermost exception message, or a fixed message if there is none.
                    if (initTask.IsFaulted || initTask.IsCanceled)
                    {
                        SubscriptionStatus = SubscriptionState.Failed;
                        LastError = initTask.Exception?.GetBaseException()?.Message ?? "Firebase bağımlılık görevi başarısız";
                        yield break;
                    }

                    m_FirebaseInitialized = true;
                    yield break;
                }
            }

            // With no hook or task, initialization succeeds at once.
            m_FirebaseInitialized = true;
        }

        private IEnumerator SubscribeTask(int seq)
        {
            if (seq != m_ActionSequence) yield break;

            // Status moves to Subscribing before any check, so the coordinator's wait loop sees
            // the step in progress.
            SubscriptionStatus = SubscriptionState.Subscribing;

            if (!m_FirebaseInitialized)
            {
                // Reached when the step is run directly, such as through RunSubscribeTaskForTest,
                // before initialization; the status becomes Failed instead of staying Subscribing.
                SubscriptionStatus = SubscriptionState.Failed;
                LastError = "Firebase henüz hazır değil.";
                yield break;
            }

            // Counted only after the initialization check, so early failed exits are not counted.
            s_SubscribeCallCount++;

            if (s_CustomSubscribeHook != null)
            {
                yield return StartTrackedCoroutine(s_CustomSubscribeHook());
                if (seq != m_ActionSequence) yield break;
                SubscriptionStatus = SubscriptionState.Subscribed;
                LastError = "";
                yield break;
            }

            Task subTask = null;
            if (s_CustomSubscribeTask != null)
            {
                subTask = s_CustomSubscribeTask();
            }

            if (subTask != null)
            {
                while (!subTask.IsCompleted)
                {
                    yield return null;
                }

                if (seq != m_ActionSequence) yield break;

                if (subTask.IsFaulted || subTask.IsCanceled)
                {
                    SubscriptionStatus = SubscriptionState.Failed;
                    LastError = subTask.Exception?.GetBaseException()?.Message ?? "Abonelik görevi başarısız";
                }
                else
                {
                    SubscriptionStatus = SubscriptionState.Subscribed;
                    LastError = "";
                }
                yield break;
            }

            // Default path with no hook or task: the subscription is marked active at once.
            if (seq != m_ActionSequence) yield break;

            SubscriptionStatus = SubscriptionState.Subscribed;
            LastError = "";
        }

        private IEnumerator UnsubscribeTask(int seq)
        {
            // Mirrors SubscribeTask step for step, moving through Unsubscribing to Unsubscribed or
            // Failed and counting calls in s_UnsubscribeCallCount.
            if (seq != m_ActionSequence) yield break;

            SubscriptionStatus = SubscriptionState.Unsubscribing;

            if (!m_FirebaseInitialized)
            {
                SubscriptionStatus = SubscriptionState.Failed;
                LastError = "Firebase henüz hazır değil.";
                yield break;
            }

            s_UnsubscribeCallCount++;

            if (s_CustomUnsubscribeHook != null)
            {
                yield return StartTrackedCoroutine(s_CustomUnsubscribeHook());
                if (seq != m_ActionSequence) yield break;
                SubscriptionStatus = SubscriptionState.Unsubscribed;
                LastError = "";
                yield break;
            }

            Task unsubTask = null;
            if (s_CustomUnsubscribeTask != null)
            {
                unsubTask = s_CustomUnsubscribeTask();
            }

            if (unsubTask != null)
            {
                while (!unsubTask.IsCompleted)
                {
                    yield return null;
                }

                if (seq != m_ActionSequence) yield break;

                if (unsubTask.IsFaulted || unsubTask.IsCanceled)
                {
                    SubscriptionStatus = SubscriptionState.Failed;
                    LastError = unsubTask.Exception?.GetBaseException()?.Message ?? "Abonelikten çıkış başarısız";
                }
                else
                {
                    SubscriptionStatus = SubscriptionState.Unsubscribed;
                    LastError = "";
                }
                yield break;
            }

            if (seq != m_ActionSequence) yield break;

            SubscriptionStatus = SubscriptionState.Unsubscribed;
            LastError = "";
        }

        public void UpdatePermissionStatusFromSystem()
        {
            // In simulated prompt mode the stored prompt flag decides: prompted and not granted
            // reads as Denied, while never prompted reads as NotDetermined even if it was Granted
            // before.
            if (s_SimulateAndroidPrompt)
            {
                if (PlayerPrefs.GetInt(PrefKeyPrompted, 0) == 1)
                {
                    if (PermissionStatus != PermissionState.Granted)
                    {
                        PermissionStatus = PermissionState.Denied;
                    }
                }
                else
                {
                    PermissionStatus = PermissionState.NotDetermined;
                }
            }
            else
            {
                // Otherwise an undetermined permission counts as granted, and Denied or Granted is
                // left as it is.
                if (PermissionStatus == PermissionState.NotDetermined)
                {
                    PermissionStatus = PermissionState.Granted;
                }
            }
        }

        public bool ShouldPromptInitialPermission()
        {
            UpdatePermissionStatusFromSystem();
            // Once the prompt flag is stored, this always returns false, whatever the status.
            if (PlayerPrefs.GetInt(PrefKeyPrompted, 0) == 1) return false;
            return PermissionStatus == PermissionState.NotDetermined;
        }

        public void RequestNotificationPermission(Action<bool> onComplete)
        {
            // The flag is saved before the outcome is known, so a failed request still counts as
            // having prompted.
            PlayerPrefs.SetInt(PrefKeyPrompted, 1);
            PlayerPrefs.Save();

            // A simulated exception denies permission and turns notifications off, which
            // reschedules the coordinator to unsubscribe.
            if (s_SimulatePermissionRequestException != null && s_SimulatePermissionRequestException())
            {
                PermissionStatus = PermissionState.Denied;
                SetNotificationsEnabled(false);
                onComplete?.Invoke(false);
                return;
            }

            PermissionStatus = PermissionState.Granted;
            SetNotificationsEnabled(true);
            onComplete?.Invoke(true);
        }

        public bool HandleIncomingMessage(string title, string body, string releaseId, int buildCode, string urunId)
        {
            // A message is rejected when notifications are off locally or in preferences, when
            // urunId is not the expected value, when buildCode is 32 or lower, or when releaseId
            // repeats the last accepted one.
            if (!m_DesiredEnabled || (m_Preferences != null && !m_Preferences.updateNotificationsEnabled)) return false;

            if (string.IsNullOrEmpty(urunId) || urunId != "dunyaklasik") return false;
            if (buildCode <= 32) return false;
            // An empty releaseId is never treated as a repeat; for two messages with releaseId
            // "r5" and build 40, the first is stored and raised and the second returns false.
            if (!string.IsNullOrEmpty(releaseId) && releaseId == LastReleaseId) return false;

            // Stores the accepted message, turning nulls into empty strings, before raising the
            // event, so handlers can also read the Last* properties.
            LastReleaseId = releaseId ?? "";
            LastBuildCode = buildCode;
            LastMessageTitle = title ?? "";
            LastMessageBody = body ?? "";

            OnValidUpdateMessageReceived?.Invoke(LastMessageTitle, LastMessageBody, LastReleaseId, LastBuildCode);
            return true;
        }

        public void SimulateMessageForTest(string title, string body, string releaseId, int buildCode, string urunId)
        {
            HandleIncomingMessage(title, body, releaseId, buildCode, urunId);
        }

        /// <summary>
        /// Sets both states directly without running any coordinator.
        /// </summary>
        public void SetStatusForTest(PermissionState perm, SubscriptionState sub)
        {
            PermissionStatus = perm;
            SubscriptionStatus = sub;
        }
    }
}

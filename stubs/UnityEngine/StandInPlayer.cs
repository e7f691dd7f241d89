// A stand-in for the Unity engine: the player loop that a Unity player runs over a loaded scene,
// with a text screen on standard output and typed input from standard input. It renders nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;

namespace UnityEngine
{
    public static class StandInPlayer
    {
        class Routine
        {
            public IEnumerator Body;
            public int DueFrame;
            public float DueTime;
        }

        internal static Thread MainThread;
        internal static bool QuitRequested;
        static volatile bool windowClosed;
        static int frame;
        static readonly List<Routine> routines = new List<Routine>();

        static readonly List<string> typed = new List<string>();
        static readonly ManualResetEvent firstInput = new ManualResetEvent(false);
        static readonly HashSet<string> shownClickables = new HashSet<string>();
        static bool shownTextField;
        static string lastPrinted;
        static bool tookInput;

        // This frame's input, taken from the oldest typed line that fits the screen last printed.
        internal static string Click;
        internal static string Typing;
        internal static KeyCode Key = KeyCode.None;

        // What this frame's OnGUI pass draws.
        static readonly List<string> lines = new List<string>();
        static List<string> horizontal;
        static readonly HashSet<string> clickables = new HashSet<string>();
        static bool textField;

        public static void Run(params MonoBehaviour[] scene)
        {
            MainThread = Thread.CurrentThread;
            new Thread(() => windowClosed = new UnixSignal(Signum.SIGINT).WaitOne()) { IsBackground = true }.Start();
            new Thread(ReadInput) { IsBackground = true }.Start();

            foreach (MonoBehaviour component in scene)
            {
                Send(component, "Awake");
                Send(component, "OnEnable");
            }
            firstInput.WaitOne(300);
            TakeInput(true);
            foreach (MonoBehaviour component in scene) Send(component, "Start");

            Stopwatch clock = new Stopwatch();
            while (true)
            {
                clock.Restart();
                // A frame that took input drew the screen as it was before the click: the next
                // frame draws the new one before more input is taken.
                if (frame > 0) TakeInput(!tookInput);
                foreach (MonoBehaviour component in scene) Send(component, "Update");
                RunDueRoutines();
                BeginScreen();
                // OnGUI runs once per frame here, while Unity calls it at least twice (layout,
                // then repaint) and again for each input event.
                foreach (MonoBehaviour component in scene) Send(component, "OnGUI");
                EndScreen();
                frame++;
                if (QuitRequested || windowClosed) break;
                int rest = 33 - (int)clock.ElapsedMilliseconds;
                if (rest > 0) Thread.Sleep(rest);
            }

            foreach (MonoBehaviour component in scene) Send(component, "OnApplicationQuit");
            foreach (MonoBehaviour component in scene) Send(component, "OnDisable");
            PlayerPrefs.Save();
        }

        static void Send(MonoBehaviour component, string message)
        {
            MethodInfo method = component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method == null) return;
            try
            {
                method.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                LogException(e.InnerException);
            }
        }

        static void LogException(Exception e)
        {
            Debug.Write(LogType.Exception, e.GetType().Name + ": " + e.Message, e.StackTrace);
        }

        internal static void StartRoutine(IEnumerator body)
        {
            Step(new Routine { Body = body });
        }

        static void Step(Routine routine)
        {
            try
            {
                if (!routine.Body.MoveNext()) return;
            }
            catch (Exception e)
            {
                LogException(e);
                return;
            }
            WaitForSeconds wait = routine.Body.Current as WaitForSeconds;
            routine.DueFrame = frame + 1;
            // WaitForSeconds is timed in real time since startup here, not in Unity's scaled time.
            // Any other yielded value, a WWW included, resumes on the next frame, where Unity
            // waits for the download to finish.
            routine.DueTime = wait == null ? 0 : Time.realtimeSinceStartup + wait.seconds;
            routines.Add(routine);
        }

        static void RunDueRoutines()
        {
            List<Routine> due = routines.FindAll(r => r.DueFrame <= frame && r.DueTime <= Time.realtimeSinceStartup);
            foreach (Routine routine in due)
            {
                routines.Remove(routine);
                Step(routine);
            }
        }

        static void ReadInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                lock (typed) typed.Add(line);
                firstInput.Set();
            }
            firstInput.Set();
        }

        static void TakeInput(bool screenIsCurrent)
        {
            Click = null;
            Typing = null;
            // A typed key name counts as pressed for this one frame only, because Key is reset
            // every frame, while Unity's Input.GetKey stays true for as long as the key is held.
            Key = KeyCode.None;
            tookInput = false;
            if (!screenIsCurrent) return;
            lock (typed)
            {
                foreach (string line in typed)
                {
                    if (line != "None" && Enum.IsDefined(typeof(KeyCode), line))
                        Key = (KeyCode)Enum.Parse(typeof(KeyCode), line);
                    else if (shownClickables.Contains(line))
                        Click = line;
                    else if (shownTextField)
                        Typing = line;
                    else
                        continue;
                    tookInput = true;
                    typed.Remove(line);
                    return;
                }
            }
        }

        static void BeginScreen()
        {
            lines.Clear();
            clickables.Clear();
            textField = false;
            horizontal = null;
            Event.current.isKey = Key != KeyCode.None;
            Event.current.keyCode = Key;
        }

        static void EndScreen()
        {
            string screen = string.Join("\n", lines);
            shownClickables.Clear();
            shownClickables.UnionWith(clickables);
            shownTextField = textField;
            if (screen == lastPrinted) return;
            lastPrinted = screen;
            Console.Out.Write("----------------------------------------\n" + screen + "\n");
            Console.Out.Flush();
        }

        internal static void Draw(string text)
        {
            if (text == string.Empty) return;
            if (horizontal != null) horizontal.Add(text);
            else lines.Add(text);
        }

        internal static string Plain(string text)
        {
            return Regex.Replace(text, "</?(color|b|i)(=[^>]*)?>", string.Empty);
        }

        internal static bool Clicked(string label)
        {
            clickables.Add(label);
            return Click == label;
        }

        internal static string TextField(string text)
        {
            textField = true;
            if (Typing != null) text = Typing;
            Draw("[text: " + text + "]");
            return text;
        }

        internal static void BeginHorizontal()
        {
            horizontal = new List<string>();
        }

        internal static void EndHorizontal()
        {
            List<string> parts = horizontal;
            horizontal = null;
            Draw(string.Join("  ", parts));
        }
    }
}

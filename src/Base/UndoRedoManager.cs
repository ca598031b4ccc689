using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight.Messaging;

namespace MapRouter.Base
{
    /// <summary>
    /// Sent whenever the undo history changes.
    /// </summary>
    public class UndoRedoChangedNotification
    {
        public bool IsUndoAvailable;
        public bool IsRedoAvailable;
    }

    /// <summary>
    /// Records each change as a pair of do and undo actions. Everything recorded between
    /// StartChainOfActions and EndChainOfActions is one undo step; a change recorded outside a chain
    /// is a step of its own.
    /// </summary>
    public class UndoRedoManager
    {
        /// <summary>
        /// The recorded pairs of one undo step, and the chain action that runs after the step is
        /// done, undone or redone.
        /// </summary>
        class Step
        {
            public List<Tuple<Action, Action>> actions = new List<Tuple<Action, Action>>();
            public Action chainAction;
        }

        static readonly UndoRedoManager _instance = new UndoRedoManager();

        List<Step> _steps = new List<Step>();
        /// <summary>
        /// The number of steps done; the steps from here on can be redone.
        /// </summary>
        int _position = 0;
        /// <summary>
        /// The position at the last save, or -1 once that state can no longer be reached.
        /// </summary>
        int _savedPosition = 0;
        Step _chain;
        int _chainDepth = 0;

        public static UndoRedoManager Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// While false, actions are run but not recorded (loading a map, building a preview).
        /// </summary>
        public bool RecordingEnabled { get; set; }

        private UndoRedoManager()
        {
            RecordingEnabled = true;
        }

        /// <summary>
        /// Runs doAction and records it with undoAction; recording a new change drops the steps
        /// that could be redone.
        /// </summary>
        public void ExecuteAndRecordNewAction(Action doAction, Action undoAction)
        {
            doAction();

            if (!RecordingEnabled)
                return;

            if (_chain != null)
                _chain.actions.Add(Tuple.Create(doAction, undoAction));
            else
                AddStep(new Step { actions = { Tuple.Create(doAction, undoAction) } });
        }

        /// <summary>
        /// A chain started inside another chain joins the outer one.
        /// </summary>
        public void StartChainOfActions(Action chainAction)
        {
            if (_chainDepth++ == 0)
                _chain = new Step { chainAction = chainAction };
        }

        /// <summary>
        /// Closes the chain as one undo step (none when nothing was recorded) and runs chainAction.
        /// </summary>
        public void EndChainOfActions(Action chainAction)
        {
            if (--_chainDepth == 0)
            {
                Step step = _chain;
                _chain = null;

                if (step.actions.Count > 0)
                    AddStep(step);
            }

            chainAction();
        }

        void AddStep(Step step)
        {
            if (_savedPosition > _position)
                _savedPosition = -1;

            _steps.RemoveRange(_position, _steps.Count - _position);
            _steps.Add(step);
            _position++;

            SendChangedNotification();
        }

        /// <summary>
        /// Undoes the last step, its actions in reverse order. Returns whether the map now differs
        /// from the saved one.
        /// </summary>
        public bool ExecuteUndo()
        {
            if (_position > 0)
            {
                Step step = _steps[--_position];

                for (int i = step.actions.Count - 1; i >= 0; i--)
                    step.actions[i].Item2();

                step.chainAction?.Invoke();
                SendChangedNotification();
            }

            return _position != _savedPosition;
        }

        /// <summary>
        /// Does the next undone step again. Returns whether the map now differs from the saved one.
        /// </summary>
        public bool ExecuteRedo()
        {
            if (_position < _steps.Count)
            {
                Step step = _steps[_position++];

                foreach (var action in step.actions)
                    action.Item1();

                step.chainAction?.Invoke();
                SendChangedNotification();
            }

            return _position != _savedPosition;
        }

        /// <summary>
        /// Marks the current position as the one held by the saved file.
        /// </summary>
        public void SetSavedPostion()
        {
            _savedPosition = _position;
        }

        /// <summary>
        /// Forgets the whole history; the current state counts as saved.
        /// </summary>
        public void Clear()
        {
            _steps.Clear();
            _position = 0;
            _savedPosition = 0;

            SendChangedNotification();
        }

        void SendChangedNotification()
        {
            Messenger.Default.Send(new UndoRedoChangedNotification { IsUndoAvailable = _position > 0, IsRedoAvailable = _position < _steps.Count });
        }
    }
}

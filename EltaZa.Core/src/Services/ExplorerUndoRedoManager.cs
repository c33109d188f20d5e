/*
 * Keeps two stacks of recorded file operations, each entry carrying its own undo and redo
 * delegates. Record pushes onto the undo stack and empties the redo stack. PerformUndo and
 * PerformRedo move the top entry between the stacks after running the matching delegate. After
 * each change, PropertyChanged is raised for all four derived properties so bound UI can refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace EltaZa.Core.Services
{
    /// <summary>
    /// Data model describing a single executed file operation and its reversal.
    /// </summary>
    public sealed record FileExplorerUndoAction(string Title, Action Undo, Action Redo);

    /// <summary>
    /// Lightweight Undo/Redo stack manager for the local file explorer.
    /// </summary>
    public sealed class ExplorerUndoRedoManager : INotifyPropertyChanged
    {
        public static readonly ExplorerUndoRedoManager Shared = new ExplorerUndoRedoManager();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// An entry is on exactly one stack at a time; it moves between them as undo and redo run.
        /// </summary>
        private readonly Stack<FileExplorerUndoAction> _undoStack = new Stack<FileExplorerUndoAction>();
        private readonly Stack<FileExplorerUndoAction> _redoStack = new Stack<FileExplorerUndoAction>();

        public bool CanUndo => _undoStack.Count > 0;
        public bool CanRedo => _redoStack.Count > 0;

        public string NextUndoTitle => _undoStack.Count > 0 ? _undoStack.Peek().Title : null;
        public string NextRedoTitle => _redoStack.Count > 0 ? _redoStack.Peek().Title : null;

        public void Record(string title, Action undo, Action redo)
        {
            _undoStack.Push(new FileExplorerUndoAction(title, undo, redo));
            // A new operation invalidates any undone history, so redo is no longer possible after
            // recording.
            _redoStack.Clear();
            NotifyAll();
        }

        public void PerformUndo()
        {
            if (_undoStack.Count == 0) return;
            var action = _undoStack.Pop();
            // The delegate runs before the entry is pushed to the redo stack; if it throws, the
            // entry has already been popped, is not pushed, and no notification fires.
            action.Undo.Invoke();
            _redoStack.Push(action);
            NotifyAll();
        }

        public void PerformRedo()
        {
            if (_redoStack.Count == 0) return;
            var action = _redoStack.Pop();
            action.Redo.Invoke();
            _undoStack.Push(action);
            NotifyAll();
        }

        /// <summary>
        /// All four properties are computed from the stack contents, so each change raises an event
        /// for every one of them.
        /// </summary>
        private void NotifyAll()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanUndo)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanRedo)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NextUndoTitle)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NextRedoTitle)));
        }
    }
}

using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>The pause menu: a book that opens in front of the camera and destroys its GameObject when it has closed.</summary>
    public class PauseMenuBook : MonoBehaviour
    {
        private const string IssueTitle = "Player actions: tool selection and use, quick save and load of the whole game, knock-out, pause menu, screen icons, cursor";

        [SerializeField] private SkinnedMeshRenderer bookSkinnedMeshRenderer;

        /// <summary>The open book, or null.</summary>
        public static PauseMenuBook ActiveInstance { get; private set; }

        /// <summary>The book's mesh, drawn over the scene by the pause-book render pass.</summary>
        public SkinnedMeshRenderer BookSkinnedMeshRenderer => bookSkinnedMeshRenderer;

        /// <summary>True while the book is closing.</summary>
        public bool IsClosing { get; private set; }

        public void Open()
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>Closes the book; its GameObject is destroyed when the close has finished.</summary>
        public void Close()
        {
            throw new NotImplementedException(IssueTitle);
        }
    }
}

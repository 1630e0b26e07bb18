/*
 * Gives the player its actions: the axe, shovel and headpat tools, a pause-menu book, the
 * knock-out movie, and the crosshair UI with one sprite per crosshair style, plus a WolfMama
 * object in the world. Prefab objects sit under an inactive root so they stay out of the scene.
 * Links are set on the player controller by field name, so BuildPlayer must have run first.
 */
using System;
using System.Collections.Generic;
using LORRIVEX;
using StandIn;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    public partial class SceneBuilder
    {
        public AxeTool axeTool;
        public ShovelTool shovelTool;
        public HeadpatTool headpatTool;
        public PauseMenuBook pauseMenuBookPrefab;
        public WolfMama wolfMama;
        public Movie3DManager movie3DManager;
        public Movie3D koMovie3D;
        public Crosshair crosshair;
        public Image crosshairImage;

        private void BuildPlayerActions()
        {
            // Prefabs live under an inactive root, as assets that are not in the scene; their clones are active.
            var prefabs = new GameObject("Player action prefabs");
            prefabs.SetActive(false);

            GameObject player = playerController.gameObject;
            axeTool = player.AddComponent<AxeTool>();
            shovelTool = player.AddComponent<ShovelTool>();
            headpatTool = player.AddComponent<HeadpatTool>();
            // Tool order is axe, shovel, headpat; the example program presses Digit1 to chop and
            // Digit2 to dig.
            Host.Set(playerController, "tools", new List<Tool> { axeTool, shovelTool, headpatTool });
            Host.Set(playerController, "headpatTool", headpatTool);

            // The book's mesh is a child SkinnedMeshRenderer with an empty mesh, linked back into
            // the book component.
            var book = new GameObject("Pause menu book");
            book.transform.SetParent(prefabs.transform, false);
            pauseMenuBookPrefab = book.AddComponent<PauseMenuBook>();
            var bookMesh = new GameObject("Book");
            bookMesh.transform.SetParent(book.transform, false);
            var bookRenderer = bookMesh.AddComponent<SkinnedMeshRenderer>();
            bookRenderer.sharedMesh = new Mesh { name = "Book" };
            Host.Set(pauseMenuBookPrefab, "bookSkinnedMeshRenderer", bookRenderer);
            Host.Set(playerController, "pauseMenuBookPrefab", pauseMenuBookPrefab);

            wolfMama = new GameObject("Wolf Mama").AddComponent<WolfMama>();
            // The WolfMama object is a live scene object, not a prefab, placed at (-20.5, 12.5,
            // 10.5).
            wolfMama.transform.position = new Vector3(-20.5f, 12.5f, 10.5f);

            var koScene = new GameObject("Knock-out scene");
            koScene.transform.SetParent(prefabs.transform, false);
            koMovie3D = ScriptableObject.CreateInstance<Movie3D>();
            koMovie3D.name = "Knock-out";
            // The knock-out movie plays the empty scene object for 4 s.
            Host.Set(koMovie3D, "scenePrefab", koScene);
            Host.Set(koMovie3D, "duration", 4f);
            movie3DManager = new GameObject("Movies 3D").AddComponent<Movie3DManager>();
            Host.Set(playerController, "koMovie3D", koMovie3D);

            BuildCrosshair();
        }

        private void BuildCrosshair()
        {
            // Hierarchy: canvas, then the Crosshair anchor, then the Image; the anchor carries the
            // Crosshair component, which receives both the anchor and the image.
            var canvas = new GameObject("Crosshair canvas", typeof(RectTransform));
            canvas.AddComponent<Canvas>();
            var anchor = new GameObject("Crosshair", typeof(RectTransform));
            anchor.transform.SetParent(canvas.transform, false);
            var image = new GameObject("Image", typeof(RectTransform));
            image.transform.SetParent(anchor.transform, false);
            crosshairImage = image.AddComponent<Image>();

            CrosshairStyle[] styles = (CrosshairStyle[])Enum.GetValues(typeof(CrosshairStyle));
            // Entries are indexed by each style's numeric value, so this relies on CrosshairStyle
            // running from 0 to Length - 1.
            var sprites = new Crosshair.SpriteEntry[styles.Length];
            foreach (CrosshairStyle style in styles)
            {
                // Each style gets a blank 16 × 16 texture named after it, cut into a sprite
                // pivoted at its centre.
                var texture = new Texture2D(16, 16) { name = style.ToString() };
                sprites[(int)style].sprite = Sprite.Create(texture, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f));
            }

            crosshair = anchor.AddComponent<Crosshair>();
            Host.Set(crosshair, "crosshairImage", crosshairImage);
            Host.Set(crosshair, "crosshairAnchor", anchor.transform);
            Host.Set(crosshair, "crosshairSprites", sprites);
        }
    }
}

using System;
using System.IO;
using System.Reflection;
using TMPro;
using UnityEngine;

namespace OccultHost
{
    /// <summary>
    /// The game's scene, built in code as the scene file would hold it: managers, camera, the
    /// screen controller with its battle and movement roots, the views, buttons, debug printers
    /// and prefabs, all under one root that is activated once every field is set.
    /// </summary>
    public sealed class OccultScene
    {
        /// <summary>
        /// Handles to the built parts, filled by Create, so the host and a configure callback can
        /// reach any of them without a search.
        /// </summary>
        public GameObject Root;
        public Camera Camera;
        public OccultGameDatabase Database;
        public OccultRunManager RunManager;
        public OccultRunFlowManager FlowManager;
        public OccultBattleManager BattleManager;
        public OccultMusicManager Music;
        public RunFlowScreenController ScreenController;
        public GameObject BattleRoot;
        public GameObject MovementRoot;
        public BattleHandView HandView;
        public DiscardTopCardView DiscardPile;
        public DiscardTopCardView DrawPile;
        public BattleHpBars HpBars;
        public HpBar2D PlayerBar;
        public HpBar2D EnemyBar;
        public BattleEnemySpriteView EnemySprite;
        public RunMovementScreenView MovementView;
        public RunGenerationDebug GenerationDebug;
        public RunStateDebug RunDebug;
        public BattleStateDebug BattleDebug;

        /// <summary>
        /// A Data folder beside the running program, used when Build is given no directory.
        /// </summary>
        public static string DefaultDataDirectory => Path.Combine(AppContext.BaseDirectory, "Data");

        /// <summary>
        /// The database's TextAsset fields and the data files they hold.
        /// </summary>
        public static readonly (string field, string file)[] DataFiles =
        {
            ("elementsJsonFile", "elements.json"),
            ("cardsJsonFile", "cards.json"),
            ("charactersJsonFile", "characters.json"),
            ("starterDecksJsonFile", "starter_decks.json"),
            ("medalsJsonFile", "medals.json"),
            ("challengesJsonFile", "challenges.json"),
            ("battleRulesJsonFile", "battle_rules.json"),
            ("enemiesJsonFile", "enemies.json")
        };

        /// <summary>
        /// Builds the scene. configure runs before the root is activated, so it can set values the
        /// way the editor would (a fixed seed, a shorter run) before any Awake sees them.
        /// </summary>
        public static OccultScene Build(string dataDirectory = null, Action<OccultScene> configure = null)
        {
            OccultScene scene = new OccultScene();
            scene.Create(dataDirectory ?? DefaultDataDirectory);
            configure?.Invoke(scene);
            // Activating the root wakes every component under it at once, after all fields and the
            // configure callback are in place; Start waits for the first frame step.
            scene.Root.SetActive(true);
            return scene;
        }

        private void Create(string dataDirectory)
        {
            Root = new GameObject("Scene");
            // The root goes inactive before any component is added, because a component added to
            // an active object wakes at once and would see its fields still null.
            Root.SetActive(false);
            Transform root = Root.transform;

            GameObject cameraObject = Wire.Child(root, "Main Camera");
            // At z -10 the camera sits in front of the sprites at z 0. Orthographic size 5 shows
            // 10 units of height, y -5 to 5, and the layout stays inside it: the music button is
            // at 4.4 and the hand at -3.4.
            cameraObject.transform.position = new Vector3(0f, 0f, -10f);
            Camera = cameraObject.AddComponent<Camera>();
            Camera.orthographic = true;
            Camera.orthographicSize = 5f;

            Transform prefabs = Wire.Child(root, "Prefabs").transform;
            // Under this inactive parent the templates never wake, update or take clicks. Each
            // template stays active itself, so an Instantiate copy placed under an active parent
            // comes out active.
            prefabs.gameObject.SetActive(false);
            GameObject cardPrefab = CreateCardPrefab(prefabs);
            GameObject framePrefab = CreateButton(prefabs, "FrameButton", "frame", 2.2f, 3f, -1.8f, "CardAnchor");
            GameObject passPrefab = CreateButton(prefabs, "PassButton", "pass_button", 3f, 0.9f, 0f, null);
            GameObject elementPrefab = CreateButton(prefabs, "ElementButton", "element_button", 1.4f, 1.4f, -0.9f, "IconAnchor");
            GameObject jokerPrefab = CreateJokerChoicePrefab(prefabs);

            // Managers come after the camera, because the cursor is wired to it, and before the
            // screen and battle, which are wired to the managers.
            CreateManagers(root, dataDirectory);

            GameObject screen = Wire.Child(root, "RunFlowScreen");
            ScreenController = screen.AddComponent<RunFlowScreenController>();
            BattleRoot = Wire.Child(screen.transform, "BattleRoot");
            MovementRoot = Wire.Child(screen.transform, "MovementRoot");
            Wire.Set(ScreenController, "runManager", RunManager);
            Wire.Set(ScreenController, "flowManager", FlowManager);
            Wire.Set(ScreenController, "battleManager", BattleManager);
            Wire.Set(ScreenController, "battleRoot", BattleRoot);
            Wire.Set(ScreenController, "movementRoot", MovementRoot);
            Wire.Set(ScreenController, "targetCamera", Camera);

            // CreateBattle turns BattleManager and Music methods into button actions, so both must
            // already exist; a method group on a null instance throws NullReferenceException.
            CreateBattle(BattleRoot.transform, cardPrefab, jokerPrefab);

            MovementView = Wire.Child(MovementRoot.transform, "MovementScreen").AddComponent<RunMovementScreenView>();
            Wire.Set(MovementView, "runManager", RunManager);
            Wire.Set(MovementView, "flowManager", FlowManager);
            Wire.Set(MovementView, "targetCamera", Camera);
            Wire.Set(MovementView, "frameButtonPrefab", framePrefab);
            Wire.Set(MovementView, "passButtonPrefab", passPrefab);
            Wire.Set(MovementView, "elementButtonPrefab", elementPrefab);
            // This view takes the CardView component, while the hand and piles take the card
            // GameObject.
            Wire.Set(MovementView, "cardPrefab", cardPrefab.GetComponent<CardView>());
            // Field names are built from the element names, e.g. "bloodIcon", so these five must
            // match the view's fields.
            foreach (string element in new[] { "blood", "bone", "spirit", "ash", "shadow" })
                Wire.Set(MovementView, element + "Icon", Wire.Art(element + "_icon"));

            GameObject debug = Wire.Child(root, "Debug");
            GenerationDebug = debug.AddComponent<RunGenerationDebug>();
            RunDebug = debug.AddComponent<RunStateDebug>();
            BattleDebug = debug.AddComponent<BattleStateDebug>();
        }

        private void CreateManagers(Transform root, string dataDirectory)
        {
            Database = Wire.Child(root, "GameDatabase").AddComponent<OccultGameDatabase>();
            foreach ((string field, string file) in DataFiles)
                Wire.Set(Database, field, Wire.Data(dataDirectory, file));

            RunManager = Wire.Child(root, "RunManager").AddComponent<OccultRunManager>();
            // Set while the root is still inactive, so the value is in place before the manager
            // wakes.
            Wire.Set(RunManager, "beginRunOnStart", false);

            BattleManager = Wire.Child(root, "BattleManager").AddComponent<OccultBattleManager>();
            Wire.Set(BattleManager, "beginBattleOnRunStarted", false);

            FlowManager = Wire.Child(root, "RunFlowManager").AddComponent<OccultRunFlowManager>();
            Wire.Set(FlowManager, "runManager", RunManager);
            Wire.Set(FlowManager, "battleManager", BattleManager);

            Cursor2D cursor = Wire.Child(root, "Cursor").AddComponent<Cursor2D>();
            Wire.Set(cursor, "targetCamera", Camera);

            Music = Wire.Child(root, "Music").AddComponent<OccultMusicManager>();
            Wire.Set(Music, "battleManager", BattleManager);
            Wire.Set(Music, "backgroundClip", new AudioClip("background", 120f));
            Wire.Set(Music, "battleClips", new[] { new AudioClip("battle_1", 90f), new AudioClip("battle_2", 90f), new AudioClip("battle_3", 90f) });
        }

        private void CreateBattle(Transform battle, GameObject cardPrefab, GameObject jokerPrefab)
        {
            // The enemy is at x 5.2, the same x as its HP bar (y 4.3) and name (y 3.7), which
            // stack above it.
            GameObject enemyObject = Wire.Child(battle, "Enemy", 5.2f, 1.2f);
            EnemySprite = enemyObject.AddComponent<BattleEnemySpriteView>();
            GameObject enemyVisual = Wire.Child(enemyObject.transform, "EnemySprite");
            // Sorting orders used here: HP bar layers 1–5, enemy 10, pips 20, scene buttons 30,
            // cards 100, so cards draw over everything.
            SpriteRenderer enemyRenderer = Wire.Sprite(enemyVisual, "enemy_1", 2.5f, 3f, 10);
            Wire.Set(EnemySprite, "enemySprites", new[] { Wire.Art("enemy_1", 2.5f, 3f), Wire.Art("enemy_2", 2.5f, 3f) });
            Wire.Set(EnemySprite, "battleManager", BattleManager);
            Wire.Set(EnemySprite, "enemySpriteRenderer", enemyRenderer);
            Wire.Set(EnemySprite, "enemyVisualRoot", enemyVisual);

            // Both piles are the same view type, told apart by the three enum names. They are made
            // before the hand, which is wired to their transforms.
            DrawPile = CreatePile(battle, "DrawPile", -7.6f, 2.9f, cardPrefab, "DrawPileBack", "DrawPile", "DrawFromDeck");
            DiscardPile = CreatePile(battle, "DiscardPile", -5.4f, 2.9f, cardPrefab, "TopDiscardFace", "DiscardPile", "DrawFromDiscard");

            GameObject hand = Wire.Child(battle, "Hand", 0f, -3.4f);
            HandView = hand.AddComponent<BattleHandView>();
            GameObject playArea = Wire.Child(battle, "PlayArea", -0.6f, 0.1f);
            // The 10 × 2.8 box at (-0.6, 0.1) spans x -5.6 to 4.4 and y -1.3 to 1.5. The combo
            // texts sit above it at y 2.0 and 1.55, and the hint sits below it at -1.5.
            BoxCollider2D playAreaCollider = Wire.Box(playArea, 10f, 2.8f);
            Wire.Set(HandView, "cardPrefab", cardPrefab);
            Wire.Set(HandView, "playAreaRoot", playArea.transform);
            Wire.Set(HandView, "playAreaCollider", playAreaCollider);
            Wire.Set(HandView, "discardFlyTarget", DiscardPile.transform);
            Wire.Set(HandView, "drawFlySource", DrawPile.transform);
            // The enemy's transform is both the source of enemy discards and the attack target.
            Wire.Set(HandView, "enemyDiscardFlySource", enemyObject.transform);
            Wire.Set(HandView, "attackTarget", enemyObject.transform);
            Wire.Set(HandView, "jokerChoiceButtonPrefab", jokerPrefab);
            Wire.Set(HandView, "discardHoverCrossSprite", Wire.Art("discard_cross", 1f, 1f));
            Wire.Set(HandView, "comboPowerTmp", Wire.Text(battle, "ComboPower", -0.6f, 2.0f, 6f));
            Wire.Set(HandView, "comboTypeTmp", Wire.Text(battle, "ComboType", -0.6f, 1.55f, 3f));
            Wire.Set(HandView, "comboHintTmp", Wire.Text(battle, "ComboHint", -0.6f, -1.5f, 2.4f));

            GameObject bars = Wire.Child(battle, "HpBars");
            HpBars = bars.AddComponent<BattleHpBars>();
            PlayerBar = CreateHpBar(bars.transform, "PlayerHpBar", -6.2f, -1.2f);
            EnemyBar = CreateHpBar(bars.transform, "EnemyHpBar", 5.2f, 4.3f);
            TextMeshPro enemyName = Wire.Text(bars.transform, "EnemyName", 5.2f, 3.7f, 3f);
            SpriteRenderer[] pips = new SpriteRenderer[3];
            // Three pips 0.6 apart at x -7.4, -6.8 and -6.2; the last lines up with the player bar
            // at -6.2. Names count from 1.
            for (int i = 0; i < pips.Length; i++)
                pips[i] = Wire.Sprite(Wire.Child(bars.transform, "AttemptPip_" + (i + 1), -7.4f + i * 0.6f, -0.6f), "attempt", 0.4f, 0.4f, 20);
            Wire.Set(HpBars, "battleManager", BattleManager);
            Wire.Set(HpBars, "runManager", RunManager);
            Wire.Set(HpBars, "playerBar", PlayerBar);
            Wire.Set(HpBars, "enemyBar", EnemyBar);
            Wire.Set(HpBars, "enemyNameTmp", enemyName);
            Wire.Set(HpBars, "attemptSprites", pips);

            // The buttons stack 1 unit apart at x 7.4, from y -1.4 down to -4.4; the music button
            // sits alone at the top.
            CreateSceneButton(battle, "PlayButton", "Разыграть", 7.4f, -1.4f, BattleManager.Btn_PlayCombo);
            CreateSceneButton(battle, "PassButton", "Пас", 7.4f, -2.4f, BattleManager.Btn_Pass);
            CreateSceneButton(battle, "ClearButton", "Очистить", 7.4f, -3.4f, BattleManager.Btn_ClearPlayArea);
            CreateSceneButton(battle, "RestartButton", "Заново", 7.4f, -4.4f, BattleManager.Btn_RestartBattle);
            CreateSceneButton(battle, "MusicButton", "Музыка", 7.4f, 4.4f, Music.ToggleMusic);
        }

        private DiscardTopCardView CreatePile(Transform parent, string name, float x, float y, GameObject cardPrefab, string visualMode, string countSource, string clickAction)
        {
            GameObject pileObject = Wire.Child(parent, name, x, y);
            DiscardTopCardView pile = pileObject.AddComponent<DiscardTopCardView>();
            Wire.Set(pile, "battleManager", BattleManager);
            Wire.Set(pile, "cardPrefab", cardPrefab);
            // Enum fields are set through SetEnum, which parses the name against the field's own
            // type.
            SetEnum(pile, "visualMode", visualMode);
            SetEnum(pile, "countSource", countSource);
            SetEnum(pile, "clickAction", clickAction);
            // Each count text sits 1.6 below its pile: the draw pile at y 2.9 gives y 1.3.
            Wire.Set(pile, "pileCountTmp", Wire.Text(parent, name + "Count", x, y - 1.6f, 2.5f));
            return pile;
        }

        private static void SetEnum(object target, string fieldName, string valueName)
        {
            FieldInfo field = Wire.Field(target, fieldName);
            // Enum.Parse matches case-sensitively and throws ArgumentException on an unknown name,
            // so a misspelt mode stops the build.
            field.SetValue(target, Enum.Parse(field.FieldType, valueName));
        }

        private static HpBar2D CreateHpBar(Transform parent, string name, float x, float y)
        {
            GameObject barObject = Wire.Child(parent, name, x, y);
            GameObject animated = Wire.Child(barObject.transform, "Animated");
            Transform a = animated.transform;
            HpBar2D bar = barObject.AddComponent<HpBar2D>();
            // Layer order from the bottom: background 1, damage preview 2, fill 3, hit glow 4,
            // frame 5.
            Wire.Set(bar, "bgRenderer", Wire.Sprite(Wire.Child(a, "Background"), "hp_bg", 3f, 0.4f, 1));
            Wire.Set(bar, "fillRenderer", Wire.Sprite(Wire.Child(a, "Fill"), "hp_fill", 3f, 0.4f, 3));
            Wire.Set(bar, "damagePreviewRenderer", Wire.Sprite(Wire.Child(a, "DamagePreview"), "hp_damage", 3f, 0.4f, 2));
            Wire.Set(bar, "hitGlowRenderer", Wire.Sprite(Wire.Child(a, "HitGlow"), "hp_glow", 3f, 0.4f, 4));
            // The frame is 3.1 × 0.5 against the 3 × 0.4 layers, so it overhangs them by 0.05 on
            // each side.
            Wire.Set(bar, "frameRenderer", Wire.Sprite(Wire.Child(a, "Frame"), "hp_frame", 3.1f, 0.5f, 5));
            SpriteMask mask = Wire.Child(a, "FillMask").AddComponent<SpriteMask>();
            mask.sprite = Wire.Art("hp_mask", 3f, 0.4f);
            Wire.Set(bar, "fillMask", mask);
            Wire.Set(bar, "valueTmp", Wire.Text(a, "Value", 0f, 0f, 2.5f));
            Wire.Set(bar, "runeSprites", new[] { Wire.Art("rune", 0.3f, 0.3f) });
            // The runes hang off the bar itself, not off Animated.
            Wire.Set(bar, "runeRoot", Wire.Child(barObject.transform, "Runes").transform);
            Wire.Set(bar, "animatedRoot", a);
            return bar;
        }

        private static SceneButton2D CreateSceneButton(Transform parent, string name, string title, float x, float y, UnityEngine.Events.UnityAction action)
        {
            GameObject buttonObject = CreateButton(parent, name, "button", 2.2f, 0.8f, 0f, null);
            // CreateButton leaves the button at the parent's origin, so the position is set here
            // afterwards.
            buttonObject.transform.localPosition = new Vector3(x, y, 0f);
            // 30 puts scene buttons over the HP bars and pips and under cards at 100.
            buttonObject.GetComponent<SpriteRenderer>().sortingOrder = 30;
            SceneButton2D button = buttonObject.GetComponent<SceneButton2D>();
            Wire.Set(button, "buttonTitle", title);
            button.SetClickAction(action);
            return button;
        }

        private static GameObject CreateCardPrefab(Transform prefabs)
        {
            GameObject card = Wire.Child(prefabs, "Card");
            SpriteRenderer renderer = Wire.Sprite(card, "card_back", 1.8f, 2.5f, 100);
            BoxCollider2D box = Wire.Box(card, 1.8f, 2.5f);
            TextMeshPro number = Wire.Text(card.transform, "CardNum", 0f, 0f, 6f);
            CardView view = card.AddComponent<CardView>();
            Wire.Set(view, "spriteRenderer", renderer);
            Wire.Set(view, "cardNumTmp", number);
            Wire.Set(view, "cardCollider", box);
            // The back sprite is read from the renderer, so it is the same Sprite the card first
            // shows.
            Wire.Set(view, "cardBackSprite", renderer.sprite);
            // Field names such as "noneSprite" and "jokerSprite" are built from these seven names.
            foreach (string face in new[] { "none", "blood", "bone", "spirit", "ash", "shadow", "joker" })
                Wire.Set(view, face + "Sprite", Wire.Art(face, 1.8f, 2.5f));
            return card;
        }

        private static GameObject CreateButton(Transform parent, string name, string art, float width, float height, float labelY, string anchorName)
        {
            GameObject buttonObject = Wire.Child(parent, name);
            SpriteRenderer renderer = Wire.Sprite(buttonObject, art, width, height);
            BoxCollider2D box = Wire.Box(buttonObject, width, height);
            TextMeshPro label = Wire.Text(buttonObject.transform, "Label", 0f, labelY, 2.5f);
            if (anchorName != null)
                Wire.Child(buttonObject.transform, anchorName);
            SceneButton2D button = buttonObject.AddComponent<SceneButton2D>();
            Wire.Set(button, "spriteRenderer", renderer);
            Wire.Set(button, "buttonCollider", box);
            Wire.Set(button, "labelTmp", label);
            return buttonObject;
        }

        private static GameObject CreateJokerChoicePrefab(Transform prefabs)
        {
            GameObject buttonObject = CreateButton(prefabs, "JokerChoiceButton", "joker_choice_button", 1.2f, 1.6f, 0f, null);
            SpriteRenderer icon = Wire.Sprite(Wire.Child(buttonObject.transform, "Icon", 0f, 0.4f), "blood", 0.6f, 0.6f);
            JokerCardChoiceOverlay2D overlay = buttonObject.AddComponent<JokerCardChoiceOverlay2D>();
            Wire.Set(overlay, "sceneButton", buttonObject.GetComponent<SceneButton2D>());
            Wire.Set(overlay, "buttonSpriteRenderer", buttonObject.GetComponent<SpriteRenderer>());
            Wire.Set(overlay, "elementSpriteRenderer", icon);
            // includeInactive has to be true, because under the inactive Prefabs parent nothing is
            // active in the hierarchy. The button's Label is the text found.
            Wire.Set(overlay, "numberTmp", buttonObject.GetComponentInChildren<TMP_Text>(true));
            foreach (string element in new[] { "blood", "bone", "spirit", "ash", "shadow" })
                Wire.Set(overlay, element + "Sprite", Wire.Art(element + "_icon", 0.6f, 0.6f));
            return buttonObject;
        }
    }
}

/*
 * Builds the whole in-game HUD in code and keeps it in step with the game state. That covers a
 * screen-space canvas with the top bar, stage progress, HP and MP bars, skill slots, a five-tab
 * dock, side windows, full-screen weapon and companion panels, and a set of modal dialogs. Init
 * creates every element once, keeps references to the labels, bars and buttons it must change
 * later, and subscribes to battle events that raise toast messages. Each frame, Update reads the
 * shared PlayerData and AutoBattle state and rewrites texts, fill ratios and button states; most
 * dialogs only refresh their contents while they are open. Button handlers call straight into
 * PlayerData or AutoBattle and leave the display to the next Update. Public screen-position
 * properties and dialog toggles let outside code locate and drive buttons.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Landavel.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace Landavel.Game {
/// <summary>
/// Every widget is created by Init, and Update dereferences player, battle and the built widgets
/// without null checks, so Init must run before the first frame this component updates.
/// </summary>
public class GameHud : MonoBehaviour {
	PlayerData player;
	AutoBattle battle;
	UiKit ui;
	RectTransform root;
	Text powerText, goldText, mapText, stageBarText, nextStageText;
	Text levelText, expText, hpText, mpText, autoText, toastText;
	RectTransform stageFill, hpFill, mpFill, expFill, killFill;
	Button challenge;
	/// <summary>
	/// Each dock tab's RectTransform, kept so TabScreenPos can report where tab i sits on screen.
	/// </summary>
	readonly List<RectTransform> tabButtons = new List<RectTransform>();
	readonly List<Image> tabGlows = new List<Image>();
	/// <summary>
	/// These four lists are filled in the same loop in BuildSkills, so entry i of each belongs to
	/// skill slot i.
	/// </summary>
	readonly List<Image> skillShades = new List<Image>();
	readonly List<Text> skillTimers = new List<Text>();
	readonly List<RectTransform> skillButtons = new List<RectTransform>();
	readonly List<Text> skillRows = new List<Text>();
	/// <summary>
	/// Which dock tab is open: 0 character, 1 gear, 2 skills, 3 weapons, 4 companions, or -1 for
	/// none. Only SelectTab writes it, and Update skips every window refresh while it is negative.
	/// </summary>
	int openTab = -1;
	Text windowPower, windowAtk, windowDef, windowHp, windowMp, windowCrit, windowCritDmg, windowAccuracy, windowPenetration, windowSkill, windowRegen, windowCooldown;
	Text atkValue, defValue, atkCost, defCost;
	Button atkBtn, defBtn;
	GameObject leftWindow, statWindow, gearWindow, skillWindow, fullWindow;
	GameObject toast;
	GameObject offlineDialog;
	Text fullTitle;
	Button offlineClose;
	Text offlineText;
	Text pointsLeft, autoPointText;
	/// <summary>
	/// Point rows are built in PointStat order, so index i of these lists is the row for
	/// (PointStat)i.
	/// </summary>
	readonly List<Text> pointValues = new List<Text>();
	readonly List<Text> pointCosts = new List<Text>();
	readonly List<Button> pointButtons = new List<Button>();
	/// <summary>
	/// Gear slot frames and icons in the character window, indexed by gear slot number.
	/// </summary>
	readonly List<Image> slotFrames = new List<Image>();
	readonly List<Image> slotIcons = new List<Image>();
	readonly List<Text> gearRows = new List<Text>();
	readonly List<Text> gearCosts = new List<Text>();
	readonly List<Button> gearButtons = new List<Button>();
	readonly List<Image> gearRowIcons = new List<Image>();
	/// <summary>
	/// One random source is shared by slot star-ups, potential rolls and ability rolls. Weapon and
	/// companion summons use summonRng instead.
	/// </summary>
	readonly System.Random gearRng = new System.Random();
	GameObject gearContent, gearLocked;
	Text scrollText;
	Button starAllBtn;
	GameObject companionPanel, companionChanceDialog;
	readonly List<Text> companionTexts = new List<Text>();
	readonly List<Image> companionIcons = new List<Image>();
	readonly List<Image> companionFrames = new List<Image>();
	readonly List<Image> companionResultIcons = new List<Image>();
	readonly List<Sprite> companionSprites = new List<Sprite>();
	/// <summary>
	/// Index into Balance.Companions for the card shown in the side panel. It is set by card
	/// clicks, and by SelectTab when the companion tab opens and a main companion exists.
	/// </summary>
	int selectedCompanion;
	Text companionName, companionInfo, companionSummonInfo, companionMainText, companionSubText, companionLevelText, companionChanceText;
	Button companionMainBtn, companionSubBtn, companionLevelBtn;
	Button companionAutoBtn, companionOneBtn, companionTenBtn, companionAllBtn;
	/// <summary>
	/// Seconds left before the toast hides. ShowToast resets it and Update counts it down only
	/// while the toast is active.
	/// </summary>
	float toastTime;
	GameObject weaponPanel, fullPlaceholder, chanceDialog;
	readonly List<Image> weaponIcons = new List<Image>();
	readonly List<Image> weaponFrames = new List<Image>();
	readonly List<Text> weaponTexts = new List<Text>();
	readonly List<Sprite> weaponSprites = new List<Sprite>();
	readonly List<Image> resultIcons = new List<Image>();
	readonly List<Image> resultFrames = new List<Image>();
	/// <summary>
	/// Weapon tier index in the range 0 to WeaponTiers - 1. It picks which tier the weapon side
	/// panel describes and which frame is highlighted.
	/// </summary>
	int selectedWeapon;
	Text weaponName, weaponInfo, ownedTotal, summonInfo, upgradeText, equipText, chanceText;
	Button equipBtn, upgradeBtn, mergeBtn, summonOneBtn, summonTenBtn, summonAllBtn;
	readonly System.Random summonRng = new System.Random();
	GameObject dungeonDialog, missionDialog;
	readonly List<Text> dungeonInfo = new List<Text>();
	readonly List<Button> dungeonEnter = new List<Button>();
	readonly List<Button> dungeonSweep = new List<Button>();
	Text raidInfo;
	Button raidEnter, raidSweep;
	Image missionDot;
	readonly List<Text> missionInfo = new List<Text>();
	readonly List<Text> missionClaimText = new List<Text>();
	readonly List<Button> missionClaim = new List<Button>();
	Button missionAll;
	readonly List<Text> chanceColumns = new List<Text>();
	Text chanceNote;
	GameObject buffDialog;
	readonly List<GameObject> buffChips = new List<GameObject>();
	readonly List<Text> buffChipText = new List<Text>();
	readonly List<Text> buffInfo = new List<Text>();
	readonly List<Button> buffUse = new List<Button>();
	readonly List<Text> buffUseText = new List<Text>();
	Button buffButton;
	Image buffDot;
	RectTransform burstFill;
	Text burstText;
	GameObject jobDialog, potentialDialog, abilityDialog;
	Text deepRuleText, towerInfo;
	Button towerEnter;
	GameObject noticeDialog;
	Button menuButton, noticePatch, noticeRoad, noticeSettings;
	GameObject settingsPanel;
	GameAudio sound;
	Action eraseSave;
	Action accountAction, withdrawAction;
	string accountNick;
	/// <summary>
	/// Two-press confirmation for account deletion. The first press arms it, the second runs
	/// withdrawAction, and OpenNotice disarms it.
	/// </summary>
	bool withdrawArmed;
	Text accountText, accountLabel, withdrawLabel;
	Button accountButton, withdrawButton;
	Button volumeDown, volumeUp, eraseButton;
	Text volumeText, eraseLabel, eraseWarning;
	Text musicText;
	Button musicDown, musicUp;
	/// <summary>
	/// Two-press confirmation for erasing the save, handled the same way as withdrawArmed.
	/// </summary>
	bool eraseArmed;
	Image noticeDot;
	Text noticeText;
	GameObject shopDialog;
	Image shopDot;
	Text shopHead;
	readonly List<Text> shopRows = new List<Text>();
	readonly List<Button> shopBuy = new List<Button>();
	readonly List<Text> shopBuyLabels = new List<Text>();
	Text abilityHead;
	readonly List<Text> abilityRows = new List<Text>();
	readonly List<Button> abilityLocks = new List<Button>();
	readonly List<Text> abilityLockLabels = new List<Text>();
	Button abilityRoll, abilityAll, abilityAccept, abilityKeep;
	Button potentialOpen, potentialAll;
	Text potentialHead;
	readonly List<Text> potentialRows = new List<Text>();
	readonly List<Button> potentialRoll = new List<Button>(), potentialAccept = new List<Button>(), potentialKeep = new List<Button>();
	Text jobLabel;
	Button jobButton;
	Image jobDot;
	/// <summary>
	/// Both start at -1, which differs from any path or tier the player can have, so the first
	/// UpdateJob sees a change. promptedTier records the tier for which the promotion toast was
	/// last shown.
	/// </summary>
	int shownJobIcon = -1, promptedTier = -1;
	/// <summary>
	/// Starts null, so the first UpdateJob always loads the hero art into every face image.
	/// </summary>
	string shownHeroArt;
	/// <summary>
	/// jobFaces holds the top-left avatar and the character-window hero, and both get the same art.
	/// jobSkillIcons holds the job-skill icon in the dock and in the skill window, and UpdateJob
	/// swaps them together.
	/// </summary>
	readonly List<Image> jobFaces = new List<Image>(), jobSkillIcons = new List<Image>();
	readonly List<Text> jobInfo = new List<Text>();
	readonly List<Text> jobActionText = new List<Text>();
	readonly List<Button> jobAction = new List<Button>();
	/// <summary>
	/// Order matters for TopIconScreenPos: dungeon, mission and shop come from BuildTopRight, and
	/// BuildBuffs appends the buff button as index 3.
	/// </summary>
	readonly List<Button> topIcons = new List<Button>();

	/// <summary>
	/// Shared palette: Ink and Sub for text on light panels, Glass and Dark for translucent HUD
	/// boxes, Paper for window backgrounds, Amber and Lime for highlighted values.
	/// </summary>
	static readonly Color Ink = new Color32(38, 40, 48, 255);
	static readonly Color Glass = new Color32(20, 22, 30, 200);
	static readonly Color Dark = new Color32(34, 36, 44, 245);
	static readonly Color DarkBar = new Color32(14, 15, 20, 235);
	static readonly Color Paper = new Color32(247, 248, 250, 255);
	static readonly Color Sub = new Color32(120, 124, 135, 255);
	static readonly Color Amber = new Color32(255, 200, 70, 255);
	static readonly Color Lime = new Color32(190, 225, 60, 255);

	/// <summary>
	/// Tab order fixes the indexes that SelectTab, the dock lock checks and the full-window title
	/// rely on. TabIcons must list its icons in the same order.
	/// </summary>
	static readonly string[] TabNames = { "캐릭터", "장비", "스킬", "무기", "동료" };
	static readonly string[] TabIcons = { "Sprites/icon/u8", "Sprites/icon/g1", "Sprites/icon/s0", "Sprites/icon/w2", "Sprites/icon/u10" };
	static readonly string[] SkillIcons = { "Sprites/icon/s0", "Sprites/icon/s1", "Sprites/icon/s7" };
	/// <summary>
	/// Indexed by grade, whether a gear grade, a companion grade or a weapon tier divided by
	/// WeaponsPerGrade. It has eight entries, so grades 0 to 7 are the valid range.
	/// </summary>
	static readonly Color32[] GradeColors = {
		new Color32(195, 197, 205, 255), new Color32(120, 200, 110, 255), new Color32(90, 170, 240, 255), new Color32(170, 120, 240, 255),
		new Color32(245, 175, 60, 255), new Color32(240, 95, 110, 255), new Color32(90, 225, 225, 255), new Color32(255, 225, 90, 255)
	};
	static readonly Color EmptySlot = new Color32(245, 246, 250, 235);
	/// <summary>
	/// Darker per-grade colours for text on light backgrounds. GradeHex turns them into hex for
	/// rich-text colour tags.
	/// </summary>
	static readonly Color32[] GradeInk = {
		new Color32(95, 98, 108, 255), new Color32(50, 145, 60, 255), new Color32(30, 110, 200, 255), new Color32(125, 70, 205, 255),
		new Color32(205, 125, 15, 255), new Color32(215, 50, 70, 255), new Color32(15, 150, 160, 255), new Color32(190, 150, 10, 255)
	};

	/// <summary>
	/// Builds a hidden modal dialog and returns its inner box for the caller to fill. A full-screen
	/// 60% black shade catches clicks so the HUD under it cannot be pressed, a centred box sits
	/// inside, and a header bar holds the title and a close button. The shade object comes back
	/// through the out parameter and is what callers show and hide.
	/// </summary>
	RectTransform DialogFrame(string name, string title, float width, float height, out GameObject dialog)
	{
		var shade = ui.Box(name, root, new Color(0, 0, 0, 0.6f), 0);
		shade.raycastTarget = true;
		UiKit.Fill(shade.rectTransform, 0, 0, 0, 0);
		// The out parameter cannot be captured by the close button's lambda under C# rules, so a
		// local copy is captured instead.
		var made = shade.gameObject;
		dialog = made;
		var box = ui.Box("Box", shade.transform, Paper, 22);
		UiKit.Pin(box.rectTransform, 0.5f, 0.5f, width, height, 0);
		var head = ui.Box("Head", box.transform, new Color32(50, 52, 60, 255), 18);
		UiKit.Pin(head.rectTransform, 0.5f, 1, width - 16f, 76, 0, -8f);
		ui.Label(head.transform, title, 34, Color.white, TextAnchor.MiddleCenter, false);
		var x = ui.Button(head.transform, new Color(0, 0, 0, 0.001f), new Color(0, 0, 0, 0.001f), 8,
			() => made.SetActive(false));
		UiKit.Pin(x.transform, 1, 0.5f, 60, 60, -6, 0);
		ui.Label(x.transform, "×", 48, Color.white, TextAnchor.MiddleCenter, false);
		// Dialogs start hidden. They are opened by their own buttons and closed by the × button,
		// which deactivates the shade.
		made.SetActive(false);
		return box.rectTransform;
	}

	/// <summary>
	/// Order matters here. player and battle must be set before any Build step, because BuildSkills
	/// and BuildSkillWindow read player.Job.Icon. Every Build step must finish before the event
	/// subscriptions and SelectTab(-1), because those touch the built widgets.
	/// </summary>
	public void Init(PlayerData playerData, AutoBattle autoBattle, BattleStage stage)
	{
		player = playerData;
		battle = autoBattle;
		// Uses the full screen as the battle viewport; the HUD is drawn on top of it by an overlay
		// canvas.
		stage.SetViewport(new Rect(0, 0, 1, 1));
		ui = new UiKit(Resources.Load<Font>("Fonts/Pretendard-Bold"));
		// BuildCanvas must run first because it sets root, the parent that every later Build step
		// attaches to.
		BuildCanvas();
		BuildTopLeft();
		BuildTopCenter();
		BuildTopRight();
		BuildBottomLeft();
		BuildStatus();
		BuildDock();
		BuildSkills();
		BuildLeftWindow();
		BuildStatWindow();
		BuildGearWindow();
		BuildSkillWindow();
		BuildFullWindow();
		// The toast is built after most windows, but ShowToast still moves it to the last sibling
		// so it draws above dialogs added later, such as the buff dialog.
		BuildToast();
		BuildOfflineDialog();
		BuildChanceDialog();
		BuildCompanionChanceDialog();
		BuildDungeonDialog();
		BuildMissionDialog();
		BuildJobDialog();
		BuildPotentialDialog();
		BuildAbilityDialog();
		BuildShopDialog();
		BuildNoticeDialog();
		BuildBuffs();
		// The ticket toast mentions companion tickets only when player.LastCompanionTickets is
		// positive. That value is read when the event fires, not when it is subscribed.
		battle.TicketsGained += n => ShowToast(player.LastCompanionTickets > 0
			? "소환권 +" + n + ", 동료 소환권 +" + player.LastCompanionTickets
			: "소환권 +" + n);
		// An equipped drop shows its grade, slot and level. Any other drop shows the
		// scroll-conversion message.
		battle.GearDropped += d => ShowToast(d.Equipped
			? (Balance.GearGrades[d.Grade] + " " + Balance.GearSlots[d.Slot] + " Lv." + d.Level + " 장착!")
			: "낮은 장비를 주문서 2장으로 바꿨습니다");
		battle.DungeonFinished += (kind, level, amount) => ShowToast(
			Balance.Dungeons[kind].Name + " " + level + "단계! " + Balance.Dungeons[kind].RewardName + " +" + amount);
		battle.RaidFinished += ShowRaidResult;
		battle.TowerFinished += floor => ShowToast("무한의 탑 " + floor + "층까지 넘었습니다 · 이번 주 " + player.TowerWeekBest + "층");
		// The timeout flag picks the prefix. The hint names whatever Balance.RegionHint returns
		// for the current stage.
		battle.ChallengeFailed += timeout => ShowToast((timeout ? "시간 초과! " : "쓰러졌습니다! ") + Balance.RegionHint(player.Stage) + "을 올려 보세요");
		// Runs SelectTab(-1) once so every side window, the full-screen window and all tab glows
		// start hidden.
		SelectTab(-1);
	}

	void BuildCanvas()
	{
		// Adds an EventSystem with the Input System UI module only when the scene has none, so an
		// existing one is not duplicated.
		if (FindAnyObjectByType<EventSystem>() == null)
		{
			var go = new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));
			go.transform.SetParent(transform);
		}
		var canvasGo = new GameObject("HUD", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
		canvasGo.transform.SetParent(transform);
		var canvas = canvasGo.GetComponent<Canvas>();
		canvas.renderMode = RenderMode.ScreenSpaceOverlay;
		var scaler = canvasGo.GetComponent<CanvasScaler>();
		// Scales against a 1920×1080 reference and, with matchWidthOrHeight at 1, matches height
		// only. Every pixel offset in this class is therefore in 1080-tall reference units, and
		// the usable width grows on wider screens.
		scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
		scaler.referenceResolution = new Vector2(1920, 1080);
		scaler.matchWidthOrHeight = 1;
		// root is the canvas transform. RenderThrough later fetches the Canvas from it to change
		// the render mode.
		root = (RectTransform)canvasGo.transform;
	}

	void BuildTopLeft()
	{
		var avatar = ui.Box("Avatar", root, Paper, 14);
		UiKit.Pin(avatar.rectTransform, 0, 1, 110, 110, 24, -18);
		// A 6-unit inset rect with RectMask2D crops the 190×190 hero image to the 98×98 visible
		// area of the 110×110 avatar frame.
		var clip = UiKit.Fill(ui.Rect("Clip", avatar.transform), 6, 6, 6, 6);
		clip.gameObject.AddComponent<RectMask2D>();
		var sky = ui.Box("Sky", clip, new Color32(150, 215, 245, 255), 0);
		UiKit.Fill(sky.rectTransform, 0, 0, 0, 0);
		var face = ui.Icon(clip, "Sprites/hero/warrior_0");
		// Registered so UpdateJob can swap the portrait when the hero art changes.
		jobFaces.Add(face);
		UiKit.Pin(face.rectTransform, 0.5f, 0.5f, 190, 190, 0, -4);
		var powerBox = ui.Box("Power", root, Glass, 22);
		UiKit.Pin(powerBox.rectTransform, 0, 1, 270, 44, 146, -22);
		UiKit.Pin(ui.Icon(powerBox.transform, "Sprites/icon/w1").rectTransform, 0, 0.5f, 30, 30, 12, 0);
		powerText = ui.Label(UiKit.Fill(ui.Rect("V", powerBox.transform), 52, 0, 12, 0), "", 30, Color.white, TextAnchor.MiddleLeft, false);

		var goldBox = ui.Box("Gold", root, Glass, 22);
		UiKit.Pin(goldBox.rectTransform, 0, 1, 270, 44, 146, -74);
		UiKit.Pin(ui.Icon(goldBox.transform, "Sprites/icon/u0").rectTransform, 0, 0.5f, 30, 30, 12, 0);
		goldText = ui.Label(UiKit.Fill(ui.Rect("V", goldBox.transform), 52, 0, 12, 0), "", 30, Amber, TextAnchor.MiddleLeft, false);
	}

	void BuildTopCenter()
	{
		var box = ui.Rect("Stage", root);
		UiKit.Pin(box, 0.5f, 1, 660, 190, 0, -10);

		var mapBox = UiKit.Pin(ui.Rect("Map", box), 0.5f, 1, 660f, 44, 0, 0);
		mapText = ui.Label(mapBox, "", 34, Color.white);

		var progress = UiKit.Pin(ui.Rect("Progress", box), 0.5f, 1, 620f, 26, 0, -50);
		stageFill = ui.Bar(progress, new Color(0, 0, 0, 0.65f), new Color32(255, 215, 90, 255), new Color32(245, 165, 40, 255),
			13, out stageBarText, 22);

		// A small red marker sits at the progress bar's height, 318 units right of the stage box
		// centre, while the bar itself is 620 units wide.
		var boss = ui.Box("Boss", box, new Color32(240, 80, 70, 255), 13);
		UiKit.Pin(boss.rectTransform, 0.5f, 1, 26, 26, 318, -50);

		// Holds the active deep-stage rule text. Update rewrites it every frame from
		// battle.ActiveRule.
		var rule = UiKit.Pin(ui.Rect("Rule", box), 0.5f, 1, 700f, 40, 0, -162);
		deepRuleText = ui.Label(rule, "", 26, Amber);

		var nextBox = UiKit.Pin(ui.Rect("Next", box), 0.5f, 1, 440f, 68, 0, -92);
		nextStageText = ui.Label(UiKit.Pin(ui.Rect("L", nextBox), 0, 0.5f, 210, 68, 0, 0), "", 32, Color.white);

		// The button only asks AutoBattle to start the challenge. Update decides each frame
		// whether it is pressable.
		challenge = ui.Button(nextBox, new Color32(255, 180, 80, 255), new Color32(235, 110, 30, 255), 12,
			() => battle.ChallengeNextStage());
		UiKit.Pin(challenge.transform, 1, 0.5f, 210, 60, 0, 0);
		ui.Label(challenge.transform, "도전", 32, Color.white);
	}

	void BuildTopRight()
	{
		string[] icons = {
			"Sprites/icon/u6",
			"Sprites/icon/u3",
			"Sprites/icon/u7"
		};
		// Actions line up with icons by index; the three entries open the dungeon, mission and
		// shop dialogs.
		Action[] actions = {
			() => dungeonDialog.SetActive(true),
			() => missionDialog.SetActive(true),
			() => shopDialog.SetActive(true)
		};
		for (int i = 0; i < icons.Length; i++)
		{
			// Copying the array entry into a per-iteration local gives each lambda its own action
			// rather than a shared loop variable.
			var action = actions[i];
			var button = ui.Button(root, new Color(0, 0, 0, 0.001f), new Color(0, 0, 0, 0.001f), 8, () => action());
			// Icons run right to left from the menu button. i = 0 lands at x -292, i = 1 at -204
			// and i = 2 at -116, each 88 units apart, with the menu button at -24.
			UiKit.Pin(button.transform, 1, 1, 76, 76, -116 - (2 - i) * 88, -18);
			UiKit.Fill(ui.Icon(button.transform, icons[i]).rectTransform, 6, 6, 6, 6);
			topIcons.Add(button);
			// Only the mission icon (i = 1) and the shop icon (i = 2) get a red notification dot.
			// Update toggles them via UpdateDaily and UpdateShop.
			if (i == 1)
			{
				missionDot = ui.Box("Dot", button.transform, new Color32(240, 80, 70, 255), 10);
				UiKit.Pin(missionDot.rectTransform, 1, 1, 20, 20);
			}
			if (i == 2)
			{
				shopDot = ui.Box("Dot", button.transform, new Color32(240, 80, 70, 255), 10);
				UiKit.Pin(shopDot.rectTransform, 1, 1, 20, 20);
			}
		}

		// The menu button opens the notice dialog on page 0. Its three white bars, drawn below at
		// y 18, 0 and -18, form the menu glyph.
		menuButton = ui.Button(root, new Color(0, 0, 0, 0.001f), new Color(0, 0, 0, 0.001f), 8,
			() => OpenNotice(0));
		UiKit.Pin(menuButton.transform, 1, 1, 76, 76, -24, -18);
		noticeDot = ui.Box("Dot", menuButton.transform, new Color32(240, 80, 70, 255), 10);
		UiKit.Pin(noticeDot.rectTransform, 1, 1, 20, 20);
		for (int i = 0; i < 3; i++)
		{
			var line = ui.Box("Line", menuButton.transform, Color.white, 3);
			UiKit.Pin(line.rectTransform, 0.5f, 0.5f, 50, 7, 0, 18 - i * 18);
		}
	}

	void BuildBottomLeft()
	{
		var barBox = UiKit.Pin(ui.Rect("Exp", root), 0, 0, 420f, 58, 24, 16);
		var bar = UiKit.Pin(ui.Rect("Bar", barBox), 0, 1, 420f, 14, 0, 0);
		expFill = ui.Bar(bar, new Color(0, 0, 0, 0.6f), new Color32(215, 240, 90, 255), new Color32(160, 210, 50, 255), 7,
			out _, 10);
		var text = UiKit.Pin(ui.Rect("T", barBox), 0, 0, 420, 40, 0, 0);
		expText = ui.Label(text, "", 30, Lime, TextAnchor.MiddleLeft);
	}

	void BuildStatus()
	{
		var box = ui.Box("Status", root, Dark, 12);
		UiKit.Pin(box.rectTransform, 0.5f, 0, 440, 128, 0, 132);
		var head = ui.Box("Head", box.transform, new Color32(70, 72, 82, 255), 10);
		UiKit.Pin(head.rectTransform, 0.5f, 1, 428, 42, 0, -6);
		levelText = ui.Label(UiKit.Fill(ui.Rect("L", head.transform), 18, 0, 18, 0), "", 28, Amber, TextAnchor.MiddleLeft, false);
		jobLabel = ui.Label(UiKit.Fill(ui.Rect("N", head.transform), 18, 0, 18, 0), "", 28, Color.white, TextAnchor.MiddleRight, false);
		jobButton = ui.Button(head.transform, new Color(0, 0, 0, 0.001f), new Color(0, 0, 0, 0.001f), 8,
			() => jobDialog.SetActive(true));
		UiKit.Pin(jobButton.transform, 1, 0.5f, 250, 42, 0, 0);
		jobDot = ui.Box("Dot", head.transform, new Color32(240, 80, 70, 255), 10);
		UiKit.Pin(jobDot.rectTransform, 1, 1, 20, 20, 4, 4);
		hpFill = StatusBar(box.transform, "HP", -54, new Color32(255, 120, 150, 255), new Color32(215, 40, 90, 255), out hpText);
		mpFill = StatusBar(box.transform, "MP", -90, new Color32(90, 205, 235, 255), new Color32(20, 140, 190, 255), out mpText);
	}

	RectTransform StatusBar(Transform parent, string name, float y, Color top, Color bottom, out Text label)
	{
		var row = UiKit.Pin(ui.Rect(name, parent), 0.5f, 1, 412f, 30, 0, y);
		ui.Label(UiKit.Pin(ui.Rect("N", row), 0, 0.5f, 50, 30, 0, 0), name, 24, Color.white, TextAnchor.MiddleLeft, false);
		var bar = UiKit.Pin(ui.Rect("B", row), 1, 0.5f, 360f, 30, 0, 0);
		return ui.Bar(bar, new Color(0, 0, 0, 0.8f), top, bottom, 12, out label, 22);
	}

	void BuildDock()
	{
		var bar = ui.Box("Dock", root, DarkBar, 12);
		UiKit.Pin(bar.rectTransform, 0.5f, 0, 880, 118, 0, 8);
		for (int i = 0; i < TabNames.Length; i++)
		{
			// Captured per iteration so each tab's handler sees its own index.
			int index = i;
			var button = ui.Button(bar.transform, new Color(0, 0, 0, 0.001f), new Color(0, 0, 0, 0.001f), 8, () =>
			{
				// Locked tabs only toast the unlock hint and never call SelectTab, so openTab is
				// left unchanged.
				if (index == 4 && !player.CompanionsUnlocked)
				{
					ShowToast("동료는 스테이지 31에서 열립니다");
					return;
				}
				if (index == 3 && !player.WeaponsUnlocked)
				{
					ShowToast("무기는 스테이지 6에서 열립니다");
					return;
				}
				// Pressing the tab that is already open closes it by selecting -1.
				SelectTab(openTab == index ? -1 : index);
			});
			var tab = (RectTransform)button.transform;
			// Each tab takes an equal fifth of the dock through its anchors. With five tabs, tab 2
			// spans 0.4 to 0.6 of the width.
			tab.anchorMin = new Vector2(i / (float)TabNames.Length, 0);
			tab.anchorMax = new Vector2((i + 1) / (float)TabNames.Length, 1);
			tab.offsetMin = tab.offsetMax = Vector2.zero;
			var glow = ui.Box("Glow", tab, new Color32(60, 215, 225, 90), 10);
			UiKit.Fill(glow.rectTransform, 8, 6, 8, 6);
			tabGlows.Add(glow);
			UiKit.Pin(ui.Icon(tab, TabIcons[i]).rectTransform, 0.5f, 1, 62, 62, 0, -8);
			var name = UiKit.Pin(ui.Rect("L", tab), 0.5f, 0, 170, 40, 0, 6);
			ui.Label(name, TabNames[i], 28, new Color32(210, 212, 220, 255), TextAnchor.MiddleCenter, false);
			tabButtons.Add(tab);
			// A 2-unit separator is drawn at each inner tab boundary, covering the middle 60% of
			// the dock's height.
			if (i > 0)
			{
				var sep = ui.Box("Sep", bar.transform, new Color(1, 1, 1, 0.14f), 0);
				sep.rectTransform.anchorMin = new Vector2(i / (float)TabNames.Length, 0.2f);
				sep.rectTransform.anchorMax = new Vector2(i / (float)TabNames.Length, 0.8f);
				sep.rectTransform.offsetMin = new Vector2(-1, 0);
				sep.rectTransform.offsetMax = new Vector2(1, 0);
			}
		}
	}

	void BuildSkills()
	{
		var auto = ui.Button(root, new Color32(70, 75, 90, 235), new Color32(30, 32, 42, 235), 70, () =>
		{
			// One button flips AutoSkill and copies the new value into AutoChallenge, so the two
			// are always switched together.
			battle.AutoSkill = !battle.AutoSkill;
			battle.AutoChallenge = battle.AutoSkill;
		});
		UiKit.Pin(auto.transform, 1, 0, 140, 140, -24, 24);
		autoText = ui.Label(auto.transform, "", 30, Lime);
		for (int i = 0; i < Balance.SkillSlots; i++)
		{
			int index = i;
			var slot = (RectTransform)ui.Button(root, new Color32(50, 54, 66, 240), new Color32(25, 27, 35, 240), 12,
				() => battle.CastSkill(index)).transform;
			// Regular skills sit right-aligned in the bottom row, 114 units apart, with the last
			// one at x -180. With three skills, slots 0, 1 and 2 land at -408, -294 and -180. Any
			// slot past the regular skills stacks above the last one at y 138.
			if (i < Balance.Skills.Length)
				UiKit.Pin(slot, 1, 0, 104, 104, -180 - (Balance.Skills.Length - 1 - i) * 114, 24);
			else
				UiKit.Pin(slot, 1, 0, 104, 104, -180, 138);
			// Regular slots index SkillIcons, which has three entries, so Balance.Skills.Length
			// must not exceed three. Slots past the regular skills use the current job's icon and
			// are recorded so UpdateJob can swap it.
			var icon = ui.Icon(slot, i < Balance.Skills.Length ? SkillIcons[i] : player.Job.Icon);
			UiKit.Fill(icon.rectTransform, 4, 4, 4, 4);
			if (i >= Balance.Skills.Length)
				jobSkillIcons.Add(icon);
			// A dark overlay per slot. Update enables it while the skill is locked, cooling down
			// or unaffordable in MP.
			var shade = ui.Box("Shade", slot, new Color(0, 0, 0, 0.72f), 10);
			UiKit.Fill(shade.rectTransform, 0, 0, 0, 0);
			skillShades.Add(shade);
			skillTimers.Add(ui.Label(slot, "", 32, Color.white));
			skillButtons.Add(slot);
		}
	}

	/// <summary>
	/// Creates a side window pinned to the left edge (ax = 0) or right edge (ax = 1). Its height
	/// stretches between the dock and the top HUD.
	/// </summary>
	RectTransform WindowFrame(string name, float ax, float x, float width)
	{
		var box = ui.Box(name, root, Paper, 22);
		box.raycastTarget = true;
		var r = box.rectTransform;
		// Anchors span the full height at one horizontal point, and the pivot matches that edge,
		// so x pushes the window inward from it.
		r.anchorMin = new Vector2(ax, 0);
		r.anchorMax = new Vector2(ax, 1);
		r.pivot = new Vector2(ax, 0.5f);
		r.sizeDelta = new Vector2(width, 0);
		r.anchoredPosition = new Vector2(x, 0);
		// Overwriting only the vertical offsets after sizing keeps the horizontal placement. The
		// bottom at 138 clears the dock, which is 118 tall at y 8 and so ends at 126; the top
		// stops 146 below the screen top.
		r.offsetMin = new Vector2(r.offsetMin.x, 138);
		r.offsetMax = new Vector2(r.offsetMax.x, -146);
		return r;
	}

	void BuildLeftWindow()
	{
		var box = WindowFrame("CharacterWindow", 0, 24, 560);
		leftWindow = box.gameObject;

		// The hero scene fills the window from 46% of its height up to the top. The power pill and
		// stat lines hang below that 0.46 line.
		var scene = ui.Box("Scene", box, new Color32(165, 222, 248, 255), 18);
		scene.rectTransform.anchorMin = new Vector2(0, 0.46f);
		scene.rectTransform.anchorMax = Vector2.one;
		scene.rectTransform.offsetMin = new Vector2(10, 0);
		scene.rectTransform.offsetMax = new Vector2(-10, -10);
		var face = ui.Icon(scene.transform, "Sprites/hero/warrior_0");
		jobFaces.Add(face);
		UiKit.Pin(face.rectTransform, 0.5f, 0.5f, 320, 320);

		// Gear slots alternate between a left and a right column down the scene. Slot i is in row
		// i / 2, so slot 3 is right column, row 1, at y -82.
		for (int i = 0; i < Balance.GearSlots.Length; i++)
		{
			bool left = i % 2 == 0;
			var slot = ui.Box("Slot", scene.transform, Color.white, 10);
			slot.color = EmptySlot;
			slotFrames.Add(slot);
			int row = i / 2;
			UiKit.Pin(slot.rectTransform, left ? 0 : 1, 1, 66, 66, left ? 12 : -12, -10 - row * 72);
			var icon = ui.Icon(slot.transform, "Sprites/icon/g" + i);
			UiKit.Fill(icon.rectTransform, 8, 8, 8, 8);
			// Slot icons start faded at 30% alpha. UpdateGear brings them to full opacity once the
			// slot holds gear.
			icon.color = new Color(1, 1, 1, 0.3f);
			slotIcons.Add(icon);
		}

		var powerPill = ui.Box("PowerPill", box, new Color32(50, 52, 60, 255), 24);
		powerPill.rectTransform.anchorMin = new Vector2(0, 0.46f);
		powerPill.rectTransform.anchorMax = new Vector2(1, 0.46f);
		powerPill.rectTransform.pivot = new Vector2(0.5f, 1);
		powerPill.rectTransform.sizeDelta = new Vector2(-48, 56);
		powerPill.rectTransform.anchoredPosition = new Vector2(0, -12);
		ui.Label(UiKit.Fill(ui.Rect("N", powerPill.transform), 28, 0, 24, 0), "전투력", 28, Color.white, TextAnchor.MiddleLeft, false);
		windowPower = ui.Label(UiKit.Fill(ui.Rect("V", powerPill.transform), 28, 0, 24, 0), "", 30, Color.white, TextAnchor.MiddleRight, false);

		// StatLine indexes 0 to 10 step down 27 units from y -66 below the 0.46 line, so the last
		// line sits at -336.
		windowAtk = StatLine(box, 0, "공격력");
		windowDef = StatLine(box, 1, "방어력");
		windowHp = StatLine(box, 2, "최대 HP");
		windowMp = StatLine(box, 3, "최대 MP");
		windowCrit = StatLine(box, 4, "치명타 확률");
		windowCritDmg = StatLine(box, 5, "치명타 피해");
		windowAccuracy = StatLine(box, 6, "명중");
		windowPenetration = StatLine(box, 7, "관통");
		windowSkill = StatLine(box, 8, "스킬 피해");
		windowRegen = StatLine(box, 9, "체력 재생");
		windowCooldown = StatLine(box, 10, "재사용 감소");
	}

	/// <summary>
	/// Adds one name/value row below the 0.46 line of the window and returns the right-aligned
	/// value label for Update to fill.
	/// </summary>
	Text StatLine(RectTransform window, int index, string name)
	{
		var row = ui.Rect(name, window);
		row.anchorMin = new Vector2(0, 0.46f);
		row.anchorMax = new Vector2(1, 0.46f);
		row.pivot = new Vector2(0.5f, 1);
		row.sizeDelta = new Vector2(-64, 30);
		row.anchoredPosition = new Vector2(0, -66 - index * 27);
		ui.Label(row, name, 24, Sub, TextAnchor.MiddleLeft, false);
		return ui.Label(row, "", 25, Ink, TextAnchor.MiddleRight, false);
	}

	/// <summary>
	/// Builds a right-edge side window with a title bar. Its × button calls SelectTab(-1) instead
	/// of hiding itself, so openTab and the tab glows reset together.
	/// </summary>
	RectTransform RightWindow(string name, string title)
	{
		var box = WindowFrame(name, 1, -24, 560);
		var head = ui.Box("Head", box, new Color32(50, 52, 60, 255), 18);
		head.rectTransform.anchorMin = new Vector2(0, 1);
		head.rectTransform.anchorMax = Vector2.one;
		head.rectTransform.pivot = new Vector2(0.5f, 1);
		head.rectTransform.sizeDelta = new Vector2(-16, 70);
		head.rectTransform.anchoredPosition = new Vector2(0, -8);
		ui.Label(head.transform, title, 32, Color.white, TextAnchor.MiddleCenter, false);
		var x = ui.Button(head.transform, new Color(0, 0, 0, 0.001f), new Color(0, 0, 0, 0.001f), 8,
			() => SelectTab(-1));
		UiKit.Pin(x.transform, 1, 0.5f, 60, 60, -6, 0);
		ui.Label(x.transform, "×", 48, Color.white, TextAnchor.MiddleCenter, false);
		return box;
	}

	void BuildStatWindow()
	{
		var box = RightWindow("StatWindow", "능력치 관리");
		statWindow = box.gameObject;
		// Both train buttons call PlayerData directly. Update sets their cost text and enables
		// them only while gold covers the cost.
		atkBtn = TrainRow(box, 0, "공격력", () => player.TrainAttack(), out atkValue, out atkCost);
		defBtn = TrainRow(box, 1, "방어력", () => player.TrainDefense(), out defValue, out defCost);

		var pointHead = ui.Rect("PointHead", box);
		pointHead.anchorMin = new Vector2(0, 1);
		pointHead.anchorMax = Vector2.one;
		pointHead.pivot = new Vector2(0.5f, 1);
		pointHead.sizeDelta = new Vector2(-48, 52);
		// The point header sits at -300, just below the two train rows, which are 96 tall at -88
		// and -192.
		pointHead.anchoredPosition = new Vector2(0, -300);
		pointsLeft = ui.Label(pointHead, "", 28, Ink, TextAnchor.MiddleLeft, false);
		var auto = ui.Button(pointHead, new Color32(120, 125, 140, 255), new Color32(85, 90, 105, 255), 10,
			() => player.AutoPoints = !player.AutoPoints);
		UiKit.Pin(auto.transform, 1, 0.5f, 190, 46, 0, 0);
		autoPointText = ui.Label(auto.transform, "", 24, Color.white);

		// Row order must follow PointStat, because each row casts its index to PointStat. Update
		// also fills pointValues by these same indexes, 0 for attack through 9 for max MP.
		string[] names = { "공격력", "치명타 확률", "치명타 피해", "공격 속도", "명중", "관통", "스킬 피해", "체력 재생", "재사용 감소", "최대 MP" };
		for (int i = 0; i < names.Length; i++)
		{
			// Computed outside the lambda so each button spends on its own stat.
			var stat = (PointStat)i;
			var row = ui.Box(names[i], box, new Color32(232, 234, 240, 255), 12).rectTransform;
			row.anchorMin = new Vector2(0, 1);
			row.anchorMax = Vector2.one;
			row.pivot = new Vector2(0.5f, 1);
			row.sizeDelta = new Vector2(-40, 38);
			row.anchoredPosition = new Vector2(0, -346 - i * 42);
			ui.Label(UiKit.Pin(ui.Rect("N", row), 0, 0.5f, 170, 60, 20, 0), names[i], 25, Sub, TextAnchor.MiddleLeft, false);
			pointValues.Add(ui.Label(UiKit.Pin(ui.Rect("V", row), 0, 0.5f, 170, 60, 190, 0), "", 26, Ink, TextAnchor.MiddleLeft, false));
			var btn = ui.Button(row, new Color32(150, 215, 70, 255), new Color32(95, 170, 40, 255), 10,
				() => player.SpendPoint(stat));
			UiKit.Pin(btn.transform, 1, 0.5f, 140, 33, -6, 0);
			pointCosts.Add(ui.Label(btn.transform, "", 24, Color.white));
			pointButtons.Add(btn);
		}
	}

	/// <summary>
	/// Builds one training row 96 tall at y -88 - index × 104. It returns the train button and
	/// hands back the value and cost labels through out parameters for Update.
	/// </summary>
	Button TrainRow(RectTransform window, int index, string name, Action onClick, out Text value, out Text cost)
	{
		var row = ui.Box(name, window, new Color32(232, 234, 240, 255), 14).rectTransform;
		row.anchorMin = new Vector2(0, 1);
		row.anchorMax = Vector2.one;
		row.pivot = new Vector2(0.5f, 1);
		row.sizeDelta = new Vector2(-40, 96);
		row.anchoredPosition = new Vector2(0, -88 - index * 104);

		ui.Label(UiKit.Pin(ui.Rect("N", row), 0, 1, 260, 36, 24, -6), name, 25, Sub, TextAnchor.MiddleLeft, false);
		value = ui.Label(UiKit.Pin(ui.Rect("V", row), 0, 0, 260, 50, 24, 6), "", 34, Ink, TextAnchor.MiddleLeft, false);

		var button = ui.Button(row, new Color32(50, 205, 215, 255), new Color32(15, 150, 175, 255), 12, onClick);
		UiKit.Pin(button.transform, 1, 0.5f, 210, 80, -10, 0);
		ui.Label(UiKit.Pin(ui.Rect("T", button.transform), 0.5f, 1, 200, 40, 0, -2), "훈련", 28, Color.white);
		cost = ui.Label(UiKit.Pin(ui.Rect("C", button.transform), 0.5f, 0, 200, 34, 0, 2), "", 24, Color.white);
		return button;
	}

	void BuildGearWindow()
	{
		var box = RightWindow("GearWindow", "장비 관리");
		gearWindow = box.gameObject;
		// The locked message and the content area occupy the same space. UpdateGear shows exactly
		// one of them based on player.GearUnlocked.
		var locked = UiKit.Fill(ui.Rect("Locked", box), 30, 30, 30, 90);
		ui.Label(locked, "장비는 스테이지 21에서 열립니다.\n엘리트 몬스터가 장비를 떨어뜨립니다.", 30, Sub, TextAnchor.MiddleCenter, false);
		gearLocked = locked.gameObject;
		var content = UiKit.Fill(ui.Rect("Content", box), 0, 0, 0, 84);
		gearContent = content.gameObject;
		var head = ui.Rect("Head", content);
		head.anchorMin = new Vector2(0, 1);
		head.anchorMax = Vector2.one;
		head.pivot = new Vector2(0.5f, 1);
		head.sizeDelta = new Vector2(-48, 56);
		scrollText = ui.Label(UiKit.Pin(ui.Rect("Scrolls", content), 0.5f, 0, 500, 44, 0, 8), "", 26, Ink, TextAnchor.MiddleCenter, false);
		// Upgrades all slots at once and reports how many star-ups succeeded.
		starAllBtn = ui.Button(head, new Color32(150, 215, 70, 255), new Color32(95, 170, 40, 255), 10, () =>
		{
			int n = player.StarAll(gearRng);
			ShowToast("슬롯 강화 " + n + "번 성공했습니다");
		});
		UiKit.Pin(starAllBtn.transform, 1, 0.5f, 170, 50, 0, 0);
		ui.Label(starAllBtn.transform, "모두 강화", 26, Color.white);
		// Potential and ability buttons are always clickable. While locked they only toast the
		// unlock stage, which for abilities is the first entry of AbilityLineStages.
		potentialOpen = ui.Button(head, new Color32(150, 120, 240, 255), new Color32(100, 70, 200, 255), 10, () =>
		{
			if (player.PotentialUnlocked)
				potentialDialog.SetActive(true);
			else
				ShowToast("잠재 옵션은 스테이지 91에서 열립니다");
		});
		UiKit.Pin(potentialOpen.transform, 1, 0.5f, 170, 50, -180, 0);
		ui.Label(potentialOpen.transform, "잠재 옵션", 26, Color.white);
		var ability = ui.Button(head, new Color32(240, 170, 60, 255), new Color32(205, 125, 25, 255), 10, () =>
		{
			if (player.AbilityUnlocked)
				abilityDialog.SetActive(true);
			else
				ShowToast("어빌리티는 스테이지 " + Balance.AbilityLineStages[0] + "에서 열립니다");
		});
		UiKit.Pin(ability.transform, 1, 0.5f, 170, 50, -360, 0);
		ui.Label(ability.transform, "어빌리티", 26, Color.white);
		// One row per gear slot, 70 tall and stepping 74 units from -60. Each row's star button
		// upgrades that slot with the shared gearRng.
		for (int i = 0; i < Balance.GearSlots.Length; i++)
		{
			int slot = i;
			var row = ui.Box("Gear", content, new Color32(232, 234, 240, 255), 10).rectTransform;
			row.anchorMin = new Vector2(0, 1);
			row.anchorMax = Vector2.one;
			row.pivot = new Vector2(0.5f, 1);
			row.sizeDelta = new Vector2(-32, 70);
			row.anchoredPosition = new Vector2(0, -60 - i * 74);

			var shadow = ui.Icon(row, "Sprites/icon/g" + i);
			UiKit.Pin(shadow.rectTransform, 0, 0.5f, 56, 56, 8, 0);
			gearRowIcons.Add(shadow);
			gearRows.Add(ui.Label(UiKit.Fill(ui.Rect("T", row), 74, 2, 150, 2), "", 23, Ink, TextAnchor.MiddleLeft, false));

			var btn = ui.Button(row, new Color32(50, 205, 215, 255), new Color32(15, 150, 175, 255), 10,
				() => player.Star(slot, gearRng));
			UiKit.Pin(btn.transform, 1, 0.5f, 136, 56, -8, 0);
			gearCosts.Add(ui.Label(btn.transform, "", 24, Color.white));
			gearButtons.Add(btn);
		}
	}

	/// <summary>
	/// Returns the grade's ink colour as RRGGBB without a leading #, so callers write "&lt;color=#"
	/// before it. grade must be 0 to 7.
	/// </summary>
	static string GradeHex(int grade)
	{
		return ColorUtility.ToHtmlStringRGB(GradeInk[grade]);
	}

	/// <summary>
	/// Refreshes gear visuals. The character-window slot icons and frames are updated on every
	/// call; the gear tab's list is only rebuilt while tab 1 is open and gear is unlocked.
	/// </summary>
	void UpdateGear()
	{
		for (int i = 0; i < slotIcons.Count; i++)
		{
			bool has = player.HasGear(i);
			slotIcons[i].color = has ? Color.white : new Color(1, 1, 1, 0.3f);
			// A filled slot takes its grade colour from GradeColors; an empty slot returns to
			// EmptySlot.
			slotFrames[i].color = has ? GradeColors[player.GearGrades[i]] : EmptySlot;
		}
		// Update calls this only while some tab is open, so the frames above stay current whenever
		// the character window is visible.
		if (openTab != 1) return;
		gearLocked.SetActive(!player.GearUnlocked);
		gearContent.SetActive(player.GearUnlocked);
		if (!player.GearUnlocked) return;
		scrollText.text = "주문서 " + player.Scrolls + "장";
		starAllBtn.interactable = player.Scrolls > 0;
		for (int i = 0; i < gearRows.Count; i++)
		{
			string part = Balance.GearSlots[i];
			bool has = player.HasGear(i);
			gearRowIcons[i].color = has ? Color.white : new Color(1, 1, 1, 0.3f);
			int star = player.GearStars[i];
			// An empty slot shows a grey empty marker and a "-" cost, and its star button is
			// disabled.
			if (!has)
			{
				gearRows[i].text = part + "  <color=#787C87>비어 있음</color>";
				gearCosts[i].text = "-";
				gearButtons[i].interactable = false;
				continue;
			}
			int grade = player.GearGrades[i];
			gearRows[i].text = "<color=#" + GradeHex(grade) + ">" + Balance.GearGrades[grade] + "</color> " +
				part + " Lv." + player.GearLevels[i] + "  ★" + star +
				"\n<size=21>공격 +" + Balance.Format(player.GearAttackOf(i)) + "  체력 +" + Balance.Format(player.GearHpOf(i)) + "</size>";
			// At the star cap the button shows the max label. Otherwise it shows the scroll cost
			// and the success chance rounded to a whole percent, so a StarChance of 0.355 prints
			// 36%.
			gearCosts[i].text = star >= Balance.GearMaxStar ? "최대" : Balance.GearStarCost(star) + "장 " + (player.StarChance(i) * 100).ToString("0") + "%";
			gearButtons[i].interactable = player.CanStar(i);
		}
	}

	void BuildSkillWindow()
	{
		var box = RightWindow("SkillWindow", "스킬");
		skillWindow = box.gameObject;
		// Rows are 124 tall stepping 134 from y -92, one per skill slot, including the job skill.
		for (int i = 0; i < Balance.SkillSlots; i++)
		{
			var row = ui.Box("Skill", box, new Color32(232, 234, 240, 255), 14).rectTransform;
			row.anchorMin = new Vector2(0, 1);
			row.anchorMax = Vector2.one;
			row.pivot = new Vector2(0.5f, 1);
			row.sizeDelta = new Vector2(-40, 124);
			row.anchoredPosition = new Vector2(0, -92 - i * 134);
			var icon = ui.Icon(row, i < Balance.Skills.Length ? SkillIcons[i] : player.Job.Icon);
			UiKit.Pin(icon.rectTransform, 0, 0.5f, 96, 96, 14, 0);
			// The window's job-skill icon joins the dock's, so UpdateJob updates both on a job
			// change.
			if (i >= Balance.Skills.Length) jobSkillIcons.Add(icon);
			var text = ui.Label(UiKit.Fill(ui.Rect("T", row), 126, 8, 12, 8), "", 25, Ink, TextAnchor.MiddleLeft, false);
			// Wrapping lets the description lines in skillRows break inside the row width.
			text.horizontalOverflow = HorizontalWrapMode.Wrap;
			skillRows.Add(text);
		}
	}

	/// <summary>
	/// Builds the opaque full-screen window used by the weapon and companion tabs. The back arrow
	/// and × both call SelectTab(-1). The placeholder, weapon panel and companion panel all sit
	/// under the 96-tall header, and SelectTab decides which one shows.
	/// </summary>
	void BuildFullWindow()
	{
		var shade = ui.Box("FullWindow", root, new Color32(32, 33, 38, 255), 0);
		shade.raycastTarget = true;
		UiKit.Fill(shade.rectTransform, 0, 0, 0, 0);
		fullWindow = shade.gameObject;
		var bar = ui.Box("Head", shade.transform, new Color32(52, 53, 60, 255), 0);
		var r = bar.rectTransform;
		r.anchorMin = new Vector2(0, 1);
		r.anchorMax = Vector2.one;
		r.pivot = new Vector2(0.5f, 1);
		r.sizeDelta = new Vector2(0, 96);
		var back = ui.Button(bar.transform, new Color(0, 0, 0, 0.001f), new Color(0, 0, 0, 0.001f), 8,
			() => SelectTab(-1));
		UiKit.Pin(back.transform, 0, 0.5f, 80, 80, 20, 0);
		ui.Label(back.transform, "‹", 64, Color.white, TextAnchor.MiddleCenter, false);
		fullTitle = ui.Label(UiKit.Fill(ui.Rect("T", bar.transform), 110, 0, 0, 0), "", 38, Color.white, TextAnchor.MiddleLeft, false);
		var x = ui.Button(bar.transform, new Color(0, 0, 0, 0.001f), new Color(0, 0, 0, 0.001f), 8,
			() => SelectTab(-1));
		UiKit.Pin(x.transform, 1, 0.5f, 80, 80, -20, 0);
		ui.Label(x.transform, "×", 60, Color.white, TextAnchor.MiddleCenter, false);

		var body = UiKit.Fill(ui.Rect("M", shade.transform), 0, 0, 0, 96);
		ui.Label(body, "다음 단계에서 만들 메뉴입니다.", 36, new Color32(170, 172, 182, 255), TextAnchor.MiddleCenter, false);
		fullPlaceholder = body.gameObject;
		BuildWeaponPanel(shade.transform);
		BuildCompanionPanel(shade.transform);
	}

	/// <summary>
	/// Builds the companion grid and side panel. Cards select a companion. The side panel's buttons
	/// act on selectedCompanion when pressed, not on the card that was current at build time.
	/// </summary>
	void BuildCompanionPanel(Transform parent)
	{
		var panel = UiKit.Fill(ui.Rect("Companions", parent), 0, 0, 0, 96);
		companionPanel = panel.gameObject;
		for (int i = 0; i < Balance.Companions.Length; i++)
		{
			int id = i;
			// Sprites are cached by companion id so summon results can swap in a card sprite
			// without reloading it.
			companionSprites.Add(Resources.Load<Sprite>("Sprites/comp/c" + id));
			var box = ui.Button(panel, new Color32(62, 64, 72, 255), new Color32(46, 48, 56, 255), 12,
				() => selectedCompanion = id);
			// Four cards per row, 250 units apart horizontally and 418 vertically. Card 5 is
			// column 1, row 1, at x 274, y -438.
			UiKit.Pin(box.transform, 0, 1, 242, 410, 24 + (i % 4) * 250, -20 - (i / 4) * 418);
			var frame = ui.Box("Frame", box.transform, Color.white, 12);
			UiKit.Fill(frame.rectTransform, 0, 0, 0, 0);
			frame.color = Color.clear;
			companionFrames.Add(frame);
			var icon = ui.Icon(box.transform, "Sprites/comp/c" + id);
			UiKit.Pin(icon.rectTransform, 0.5f, 1, 200, 220, 0, -14);
			companionIcons.Add(icon);
			companionTexts.Add(ui.Label(UiKit.Fill(ui.Rect("T", box.transform), 6, 8, 6, 244), "", 26, Color.white, TextAnchor.MiddleCenter, false));
		}
		var side = ui.Box("Side", panel, new Color32(46, 48, 56, 255), 14).rectTransform;
		side.anchorMin = Vector2.zero;
		side.anchorMax = Vector2.one;
		// The side panel starts 1040 units from the left, just past the four card columns, which
		// end at 24 + 4 × 250 = 1024.
		side.offsetMin = new Vector2(1040, 24);
		side.offsetMax = new Vector2(-24, -20);
		companionName = ui.Label(Row(side, -14, 60), "", 40, Color.white, TextAnchor.MiddleLeft, false);
		companionInfo = ui.Label(Row(side, -78, 124), "", 28, new Color32(210, 212, 220, 255), TextAnchor.UpperLeft, false);
		var r1 = Row(side, -210, 84);
		// Main, sub and level share one row in equal thirds through ActionButton.
		// UpdateCompanionPanel sets their labels and enabled states.
		companionMainBtn = ActionButton(r1, 0, 3, () => player.SetMainCompanion(selectedCompanion),
			new Color32(50, 205, 215, 255), new Color32(15, 150, 175, 255), out companionMainText);
		companionSubBtn = ActionButton(r1, 1, 3, () => player.ToggleSubCompanion(selectedCompanion),
			new Color32(120, 150, 240, 255), new Color32(70, 100, 200, 255), out companionSubText);
		companionLevelBtn = ActionButton(r1, 2, 3, () => player.LevelCompanion(selectedCompanion),
			new Color32(150, 215, 70, 255), new Color32(95, 170, 40, 255), out companionLevelText);
		var r2 = Row(side, -302, 64);
		companionAutoBtn = ActionButton(r2, 0, 1, () => { player.AutoCompanions(); ShowToast("가장 높은 동료로 편성했습니다"); },
			new Color32(255, 180, 80, 255), new Color32(235, 110, 30, 255), out var autoT);
		autoT.text = "레벨업·자동 편성";
		var line = ui.Box("Line", side, new Color(1, 1, 1, 0.14f), 0);
		line.rectTransform.SetParent(Row(side, -378, 2), false);
		UiKit.Fill(line.rectTransform, 0, 0, 0, 0);
		companionSummonInfo = ui.Label(Row(side, -390, 92), "", 28, Color.white, TextAnchor.UpperLeft, false);
		var r3 = Row(side, -486, 84);
		companionOneBtn = ActionButton(r3, 0, 3, () => DoCompanionSummon(1),
			new Color32(170, 120, 240, 255), new Color32(120, 70, 200, 255), out var o1);
		o1.text = "1회";
		companionTenBtn = ActionButton(r3, 1, 3, () => DoCompanionSummon(10),
			new Color32(170, 120, 240, 255), new Color32(120, 70, 200, 255), out var o2);
		o2.text = "10회";
		// Passes the ticket count read at click time, so the "all" button spends every companion
		// ticket held then.
		companionAllBtn = ActionButton(r3, 2, 3, () => DoCompanionSummon(player.CompanionTickets),
			new Color32(170, 120, 240, 255), new Color32(120, 70, 200, 255), out var o3);
		o3.text = "모두";
		var results = Row(side, -582, 72);
		// Ten result slots, one tenth of the row each. Their icons stay disabled until a summon
		// fills them.
		for (int i = 0; i < 10; i++)
		{
			var slot = ui.Box("Result", results, new Color32(62, 64, 72, 255), 8);
			slot.rectTransform.anchorMin = new Vector2(i / 10f, 0);
			slot.rectTransform.anchorMax = new Vector2((i + 1) / 10f, 1);
			slot.rectTransform.offsetMin = new Vector2(2, 0);
			slot.rectTransform.offsetMax = new Vector2(-2, 0);
			var ri = ui.Icon(slot.transform, "Sprites/comp/c0");
			UiKit.Fill(ri.rectTransform, 4, 4, 4, 4);
			ri.enabled = false;
			companionResultIcons.Add(ri);
		}
		var chanceBtn = ui.Button(Row(side, -666, 56), new Color32(100, 104, 118, 255), new Color32(72, 76, 90, 255), 10,
			() => companionChanceDialog.SetActive(true));
		UiKit.Fill(chanceBtn.transform as RectTransform, 0, 0, 0, 0);
		ui.Label(chanceBtn.transform, "동료 확률 보기", 26, Color.white, TextAnchor.MiddleCenter, false);
	}

	/// <summary>
	/// Runs a companion summon and shows up to ten results in descending id order. With no results
	/// the previous icons are left untouched. When more than ten come back, a toast names the first
	/// entry after sorting.
	/// </summary>
	void DoCompanionSummon(int times)
	{
		var got = player.SummonCompanions(times, summonRng);
		if (got.Count == 0) return;
		got.Sort((a, b) => b.CompareTo(a));
		for (int i = 0; i < companionResultIcons.Count; i++)
		{
			bool on = i < got.Count;
			companionResultIcons[i].enabled = on;
			// Slots past the result count are disabled rather than cleared, so a 1-pull after a
			// 10-pull shows one icon.
			if (on) companionResultIcons[i].sprite = companionSprites[got[i]];
		}
		if (got.Count > companionResultIcons.Count)
			ShowToast(got.Count + "회 소환: 가장 높은 동료는 " + Balance.Companions[got[0]].Name);
	}

	/// <summary>
	/// Hand-built modal listing per-companion summon odds. Its close button hides the shade, and
	/// UpdateCompanionPanel fills the text only while it is open.
	/// </summary>
	void BuildCompanionChanceDialog()
	{
		var shade = ui.Box("CompanionChanceShade", root, new Color(0, 0, 0, 0.6f), 0);
		shade.raycastTarget = true;
		UiKit.Fill(shade.rectTransform, 0, 0, 0, 0);
		companionChanceDialog = shade.gameObject;
		var box = ui.Box("Box", shade.transform, Paper, 22);
		UiKit.Pin(box.rectTransform, 0.5f, 0.5f, 760, 640, 0, 0);
		var head = ui.Box("Head", box.transform, new Color32(50, 52, 60, 255), 18);
		UiKit.Pin(head.rectTransform, 0.5f, 1, 744, 76, 0, -8);
		ui.Label(head.transform, "동료 소환 확률", 34, Color.white, TextAnchor.MiddleCenter, false);
		companionChanceText = ui.Label(UiKit.Fill(ui.Rect("T", box.transform), 44, 100, 44, 96), "", 27, Ink, TextAnchor.MiddleLeft, false);
		var ok = ui.Button(box.transform, new Color32(50, 205, 215, 255), new Color32(15, 150, 175, 255), 12,
			() => companionChanceDialog.SetActive(false));
		UiKit.Pin(ok.transform, 0.5f, 0, 300, 78, 0, 16);
		ui.Label(ok.transform, "닫기", 32, Color.white, TextAnchor.MiddleCenter);
		companionChanceDialog.SetActive(false);
	}

	/// <summary>
	/// Refreshes every companion card and then the side panel for selectedCompanion. Update calls
	/// it each frame only while tab 4 is open.
	/// </summary>
	void UpdateCompanionPanel()
	{
		for (int i = 0; i < companionTexts.Count; i++)
		{
			var c = Balance.Companions[i];
			bool has = player.HasCompanion(i);
			companionIcons[i].color = has ? Color.white : new Color(0.13f, 0.13f, 0.16f, 1);
			// The tag follows a priority: main first, then sub, then for an owned companion its
			// copies against the count the next level needs, and finally the not-owned marker.
			string tag = i == player.MainCompanion ? "<color=#7FE8F0>메인</color>" : player.CompanionSubs[i] ? "<color=#A9BEFF>서브</color>"
				: has ? "조각 " + player.CompanionCopies[i] + "/" + Balance.CompanionCopiesNeed(player.CompanionLevels[i]) : "미보유";
			companionTexts[i].text = has ? c.Name + "\nLv." + player.CompanionLevels[i] + "\n" + tag : c.Name + "\n" + tag;
			var gc = GradeColors[c.Grade];
			// Frame alpha shows state: 120 for the selected card, 34 for an owned one, 0 for one
			// not owned, all in the companion's grade colour.
			companionFrames[i].color = i == selectedCompanion
				? new Color32(gc.r, gc.g, gc.b, 120)
				: new Color32(gc.r, gc.g, gc.b, (byte)(has ? 34 : 0));
		}
		int sel = selectedCompanion;
		var chosen = Balance.Companions[sel];
		bool owned = player.HasCompanion(sel);
		// Clamping to 1 means a companion whose stored level is 0 still shows the level-1 effect
		// and attack values.
		int level = Math.Max(1, player.CompanionLevels[sel]);
		double eff = Balance.CompanionEffect(sel, level);
		companionName.text = chosen.Name;
		companionName.color = GradeColors[chosen.Grade];
		companionInfo.text = "장착 효과  " + chosen.StatName + " +" + (eff * 100).ToString("0.#") + "%\n" +
			"보유 효과  " + chosen.StatName + " +" + (eff * Balance.CompanionOwnedRatio * 100).ToString("0.#") + "%\n" +
			"메인 공격  공격력의 " + (Balance.CompanionPower(sel, level) * 100).ToString("0") + "%, " + Balance.CompanionAttackInterval + "초마다";
		companionMainBtn.interactable = owned && player.MainCompanion != sel;
		companionMainText.text = player.MainCompanion == sel ? "메인 중" : "메인";
		// Sub can be toggled only on an owned companion that is not the main. Removing an existing
		// sub is always allowed; adding one requires SubCount below CompanionSlots.
		companionSubBtn.interactable = owned && player.MainCompanion != sel &&
			(player.CompanionSubs[sel] || player.SubCount < player.CompanionSlots);
		companionSubText.text = player.CompanionSubs[sel] ? "서브 해제" : "서브 " + player.SubCount + "/" + player.CompanionSlots;
		companionLevelBtn.interactable = player.CanLevelCompanion(sel);
		companionLevelText.text = owned && player.CompanionLevels[sel] >= Balance.CompanionMaxLevel ? "최대 레벨" : "레벨업";
		int cs = player.CompanionSummonLevel;
		// The pity countdown is PityEvery minus summons modulo PityEvery. If PityEvery were 50 and
		// 73 summons were done, it shows 27; at an exact multiple it shows the full 50, never 0.
		companionSummonInfo.text = "동료 소환권 " + player.CompanionTickets + "장\n" +
			"소환 레벨 " + cs + "  (" + player.CompanionSummons + "/" + Balance.NextCompanionLevelAt(cs) + ")   확정까지 " +
			(Balance.PityEvery - player.CompanionSummons % Balance.PityEvery) + "회";
		companionOneBtn.interactable = player.CompanionTickets >= 1;
		companionTenBtn.interactable = player.CompanionTickets >= 10;
		companionAllBtn.interactable = player.CompanionTickets >= 1;
		// The odds text is rebuilt only while its dialog is open. A companion with zero chance
		// shows "-".
		if (companionChanceDialog.activeSelf)
		{
			string txt = "소환 레벨 " + cs + " 기준입니다.\n\n";
			for (int i = 0; i < Balance.Companions.Length; i++)
			{
				double p = Balance.CompanionChance(cs, i);
				txt += Balance.Companions[i].Name + "   " + (p > 0 ? (p * 100).ToString("0.##") + "%" : "-") + "\n";
			}
			companionChanceText.text = txt + "\n50회마다 지금 레벨의 최고 동료가 확정으로 나옵니다.";
		}
	}

	/// <summary>
	/// Builds the weapon tier grid and its side panel. Each tier button only sets selectedWeapon,
	/// and the side panel's buttons act on that selection.
	/// </summary>
	void BuildWeaponPanel(Transform parent)
	{
		var panel = UiKit.Fill(ui.Rect("Weapons", parent), 0, 0, 0, 96);
		weaponPanel = panel.gameObject;
		// One sprite per weapon grade, reused by DoSummon to show result icons.
		for (int g = 0; g < Balance.WeaponGrades.Length; g++)
			weaponSprites.Add(Resources.Load<Sprite>("Sprites/icon/w" + g));
		// 32 tiers laid out as 8 grade columns of 4 steps. UpdateWeaponPanel uses the same count,
		// and both rely on GradeColors and weaponSprites having at least 8 entries.
		for (int t = 0; t < Balance.WeaponTiers; t++)
		{
			int tier = t;
			// Tier t maps to grade column t / WeaponsPerGrade and step row t % WeaponsPerGrade.
			// With four per grade, tier 9 is column 2, row 1.
			int g = t / Balance.WeaponsPerGrade;
			int step = t % Balance.WeaponsPerGrade;
			var btn = ui.Button(panel, new Color32(62, 64, 72, 255), new Color32(46, 48, 56, 255), 10,
				() => selectedWeapon = tier);
			UiKit.Pin(btn.transform, 0, 1, 118, 200, 24 + g * 124, -20 - step * 208);
			var frame = ui.Box("Frame", btn.transform, Color.white, 10);
			UiKit.Fill(frame.rectTransform, 0, 0, 0, 0);
			// The frame and label do not take raycasts, so clicks on them reach the underlying
			// tier button.
			frame.raycastTarget = false;
			frame.color = Color.clear;
			weaponFrames.Add(frame);
			var icon = ui.Icon(btn.transform, "Sprites/icon/w" + g);
			UiKit.Pin(icon.rectTransform, 0.5f, 1, 88, 88, 0, -8);
			weaponIcons.Add(icon);
			var text = ui.Label(UiKit.Fill(ui.Rect("T", btn.transform), 4, 4, 4, 100), "", 24, Color.white, TextAnchor.MiddleCenter, false);
			text.raycastTarget = false;
			weaponTexts.Add(text);
		}
		var side = ui.Box("Side", panel, new Color32(46, 48, 56, 255), 14).rectTransform;
		side.anchorMin = Vector2.zero;
		side.anchorMax = Vector2.one;
		side.offsetMin = new Vector2(1040, 24);
		side.offsetMax = new Vector2(-24, -20);
		weaponName = ui.Label(Row(side, -14, 60), "", 40, Color.white, TextAnchor.MiddleLeft, false);
		weaponInfo = ui.Label(Row(side, -78, 124), "", 28, new Color32(210, 212, 220, 255), TextAnchor.UpperLeft, false);
		var r1 = Row(side, -210, 84);
		// Equip and upgrade call PlayerData directly. Merge goes through MergeAndEquip so it can
		// also move the selection and toast.
		equipBtn = ActionButton(r1, 0, 3, () => player.Equip(selectedWeapon), new Color32(50, 205, 215, 255), new Color32(15, 150, 175, 255), out equipText);
		upgradeBtn = ActionButton(r1, 1, 3, () => player.Upgrade(), new Color32(150, 215, 70, 255), new Color32(95, 170, 40, 255), out upgradeText);
		mergeBtn = ActionButton(r1, 2, 3, MergeAndEquip, new Color32(255, 180, 80, 255), new Color32(235, 110, 30, 255), out var mergeText);
		mergeText.text = "합성·장착";
		ownedTotal = ui.Label(Row(side, -306, 44), "", 28, Amber, TextAnchor.MiddleLeft, false);
		var line = ui.Box("Line", side, new Color(1, 1, 1, 0.14f), 0);
		line.rectTransform.SetParent(Row(side, -356, 2), false);
		UiKit.Fill(line.rectTransform, 0, 0, 0, 0);
		summonInfo = ui.Label(Row(side, -368, 92), "", 28, Color.white, TextAnchor.UpperLeft, false);
		var r2 = Row(side, -468, 84);
		summonOneBtn = ActionButton(r2, 0, 3, () => DoSummon(1), new Color32(170, 120, 240, 255), new Color32(120, 70, 200, 255), out var t1);
		t1.text = "1회";
		summonTenBtn = ActionButton(r2, 1, 3, () => DoSummon(10), new Color32(170, 120, 240, 255), new Color32(120, 70, 200, 255), out var t2);
		t2.text = "10회";
		// Reads player.Tickets at click time, spending every ticket held.
		summonAllBtn = ActionButton(r2, 2, 3, () => DoSummon(player.Tickets), new Color32(170, 120, 240, 255), new Color32(120, 70, 200, 255), out var t3);
		t3.text = "모두";
		var results = Row(side, -564, 72);
		for (int i = 0; i < 10; i++)
		{
			var slot = ui.Box("Result", results, Color.white, 8);
			slot.color = new Color32(62, 64, 72, 255);
			slot.rectTransform.anchorMin = new Vector2(i / 10f, 0);
			slot.rectTransform.anchorMax = new Vector2((i + 1) / 10f, 1);
			slot.rectTransform.offsetMin = new Vector2(2, 0);
			slot.rectTransform.offsetMax = new Vector2(-2, 0);
			resultFrames.Add(slot);
			var ri = ui.Icon(slot.transform, "Sprites/icon/w0");
			UiKit.Fill(ri.rectTransform, 6, 6, 6, 6);
			ri.enabled = false;
			resultIcons.Add(ri);
		}
		var chanceBtn = ui.Button(Row(side, -648, 56), new Color32(100, 104, 118, 255), new Color32(72, 76, 90, 255), 10,
			() => chanceDialog.SetActive(true));
		UiKit.Fill(chanceBtn.transform as RectTransform, 0, 0, 0, 0);
		ui.Label(chanceBtn.transform, "소환 확률 보기", 26, Color.white, TextAnchor.MiddleCenter, false);
	}

	/// <summary>
	/// Adds a top-anchored full-width row with 20-unit side margins (sizeDelta -40) at height y
	/// below the parent's top.
	/// </summary>
	RectTransform Row(RectTransform parent, float y, float height)
	{
		var row = ui.Rect("Row", parent);
		row.anchorMin = new Vector2(0, 1);
		row.anchorMax = Vector2.one;
		row.pivot = new Vector2(0.5f, 1);
		row.sizeDelta = new Vector2(-40, height);
		row.anchoredPosition = new Vector2(0, y);
		return row;
	}

	/// <summary>
	/// Places button index of count across the row using anchors, with 4-unit gaps on each side. It
	/// returns the button and its empty centred label.
	/// </summary>
	Button ActionButton(RectTransform row, int index, int count, Action onClick,
		Color32 top, Color32 bottom, out Text label)
	{
		var button = ui.Button(row, top, bottom, 12, onClick);
		var r = (RectTransform)button.transform;
		r.anchorMin = new Vector2(index / (float)count, 0);
		r.anchorMax = new Vector2((index + 1) / (float)count, 1);
		r.offsetMin = new Vector2(4, 0);
		r.offsetMax = new Vector2(-4, 0);
		label = ui.Label(button.transform, "", 28, Color.white);
		return button;
	}

	/// <summary>
	/// Merging first lets EquipBest consider the merged results. The selection follows the equipped
	/// tier only when one is equipped (a non-negative index).
	/// </summary>
	void MergeAndEquip()
	{
		int merged = player.MergeAll();
		player.EquipBest();
		if (player.EquippedWeapon >= 0) selectedWeapon = player.EquippedWeapon;
		ShowToast(merged > 0 ? "검 " + merged + "개를 합성했습니다" : "가장 높은 검을 장착했습니다");
	}

	/// <summary>
	/// Runs a weapon summon, fills up to ten result slots with grade sprite and frame colour, and
	/// toasts the top result when more than ten were drawn. An empty result leaves the previous
	/// slots unchanged.
	/// </summary>
	void DoSummon(int times)
	{
		var got = player.Summon(times, summonRng);
		if (got.Count == 0) return;
		got.Sort((a, b) => b.CompareTo(a)); // 높은 등급부터 보여 줍니다
		for (int i = 0; i < resultIcons.Count; i++)
		{
			bool on = i < got.Count;
			resultIcons[i].enabled = on;
			// The grade is the tier divided by WeaponsPerGrade. Unused slots fall back to grade 0
			// only to avoid indexing with a missing tier, and their frames are reset to the dark
			// empty colour.
			int g = on ? got[i] / Balance.WeaponsPerGrade : 0;
			if (on) resultIcons[i].sprite = weaponSprites[g];
			resultFrames[i].color = on ? GradeColors[g] : new Color32(62, 64, 72, 255);
		}
		if (got.Count > resultIcons.Count)
			ShowToast(got.Count + "회 소환: 가장 높은 무기는 " + Balance.WeaponName(got[0]));
	}

	/// <summary>
	/// Hand-built modal for weapon summon odds, laid out as one grade-name column plus four step
	/// columns filled by UpdateChanceText.
	/// </summary>
	void BuildChanceDialog()
	{
		var shade = ui.Box("ChanceShade", root, new Color(0, 0, 0, 0.6f), 0);
		shade.raycastTarget = true;
		UiKit.Fill(shade.rectTransform, 0, 0, 0, 0);
		chanceDialog = shade.gameObject;
		var box = ui.Box("Box", shade.transform, Paper, 22);
		UiKit.Pin(box.rectTransform, 0.5f, 0.5f, 1000, 720, 0, 0);
		var head = ui.Box("Head", box.transform, new Color32(50, 52, 60, 255), 18);
		UiKit.Pin(head.rectTransform, 0.5f, 1, 984, 76, 0, -8);
		ui.Label(head.transform, "소환 확률", 34, Color.white, TextAnchor.MiddleCenter, false);
		chanceText = ui.Label(UiKit.Fill(ui.Rect("T", box.transform), 44, 500, 44, 96), "", 27, Ink, TextAnchor.MiddleLeft, false);
		chanceNote = ui.Label(UiKit.Fill(ui.Rect("N", box.transform), 44, 100, 44, 560),
			"50회마다 지금 소환 레벨의 최고 단계가 확정으로 나옵니다.", 26, Sub, TextAnchor.MiddleLeft, false);
		for (int c = 0; c < 5; c++)
		{
			var col = ui.Rect("Col", box.transform);
			// Columns tile from 0.045 to 0.965 of the width. Column 0 covers 0.045 to 0.245, and
			// each later column c covers 0.245 + (c - 1) × 0.18 to 0.245 + c × 0.18, so column 4
			// spans 0.785 to 0.965.
			col.anchorMin = new Vector2(0.045f + (c == 0 ? 0 : 0.20f + (c - 1) * 0.18f), 0);
			col.anchorMax = new Vector2(c == 0 ? 0.245f : 0.245f + c * 0.18f, 1);
			col.offsetMin = new Vector2(0, 170);
			col.offsetMax = new Vector2(0, -170);
			chanceColumns.Add(ui.Label(col, "", 27, Ink, c == 0 ? TextAnchor.UpperLeft : TextAnchor.UpperRight, false));
		}
		var ok = ui.Button(box.transform, new Color32(50, 205, 215, 255), new Color32(15, 150, 175, 255), 12,
			() => chanceDialog.SetActive(false));
		UiKit.Pin(ok.transform, 0.5f, 0, 300, 78, 0, 16);
		ui.Label(ok.transform, "닫기", 32, Color.white, TextAnchor.MiddleCenter);
		chanceDialog.SetActive(false);
	}

	/// <summary>
	/// Fills the odds table for the current summon level. Column 0 lists grade names, and column s
	/// + 1 lists each grade's chance for step s.
	/// </summary>
	void UpdateChanceText()
	{
		int lv = player.SummonLevel;
		chanceText.text = "소환 레벨 " + lv + " 기준 확률입니다.";
		string weapons = "등급\n";
		for (int g = 0; g < Balance.WeaponGrades.Length; g++)
			weapons += Balance.WeaponGrades[g] + " 검\n";
		chanceColumns[0].text = weapons;
		for (int s = 0; s < Balance.WeaponsPerGrade; s++)
		{
			// Step index 0 is labelled with the highest number, matching the step labels in
			// UpdateWeaponPanel. With four per grade, s = 0 shows 4 and s = 3 shows 1.
			string col = (Balance.WeaponsPerGrade - s) + "단계\n";
			for (int g = 0; g < Balance.WeaponGrades.Length; g++)
			{
				// The tier index is grade × WeaponsPerGrade + step. A chance of 0 prints "-", and
				// others print with up to four decimals.
				double p = Balance.SummonChance(lv, g * Balance.WeaponsPerGrade + s);
				col += (p > 0 ? (p * 100).ToString("0.####") + "%" : "-") + "\n";
			}
			chanceColumns[s + 1].text = col;
		}
	}

	/// <summary>
	/// Refreshes every tier button and then the side panel for selectedWeapon. Update calls it each
	/// frame only while tab 3 is open.
	/// </summary>
	void UpdateWeaponPanel()
	{
		for (int i = 0; i < Balance.WeaponTiers; i++)
		{
			bool owned = player.WeaponOwned[i];
			weaponIcons[i].color = owned ? Color.white : new Color(0.15f, 0.15f, 0.18f, 1);
			// Converts the tier's position within its grade to the displayed step number, counting
			// down from WeaponsPerGrade.
			int step = Balance.WeaponsPerGrade - i % Balance.WeaponsPerGrade;
			string tag = i == player.EquippedWeapon ? "<color=#7FE8F0>장착</color>" : "×" + player.WeaponCounts[i];
			weaponTexts[i].text = owned ? step + "단계\n" + tag : step + "단계";
			var gc = GradeColors[i / Balance.WeaponsPerGrade];
			weaponFrames[i].color = i == selectedWeapon
				? new Color32(gc.r, gc.g, gc.b, 120)
				: new Color32(gc.r, gc.g, gc.b, (byte)(owned ? 34 : 0));
		}
		int sel = selectedWeapon;
		bool own = player.WeaponOwned[sel];
		weaponName.text = Balance.WeaponName(sel);
		weaponName.color = GradeColors[sel / Balance.WeaponsPerGrade];
		int lv = player.WeaponLevel;
		// The effect uses the player's single weapon upgrade level with the selected tier. The
		// owned-effect line scales that effect by WeaponOwnedRatio.
		double w = Balance.WeaponEffect(sel, lv);
		weaponInfo.text = "무기 강화 +" + lv + " / " + player.UpgradeMax + "   보유 " + player.WeaponCounts[sel] + "개\n" +
			"장착 효과  공격력 +" + (w * 100).ToString("N0") + "%\n" +
			"보유 효과  공격력 +" + (w * Balance.WeaponOwnedRatio * 100).ToString("N0") + "%";
		equipBtn.interactable = own && player.EquippedWeapon != sel;
		equipText.text = player.EquippedWeapon == sel ? "장착 중" : "장착";
		upgradeBtn.interactable = player.CanUpgrade;
		upgradeText.text = lv >= player.UpgradeMax ? "최대 강화" : "강화  " + Balance.Format(player.UpgradeCost);
		// Stones are floored before formatting, so fractional stones never show.
		ownedTotal.text = "무기 공격력 +" + (player.WeaponPct * 100).ToString("N0") + "%    강화석 " +
			Balance.Format(Math.Floor(player.Stones));
		int sl = player.SummonLevel;
		summonInfo.text = "소환권 " + player.Tickets + "장\n" +
			"소환 레벨 " + sl + "  (" + player.SummonCount + "/" + Balance.NextSummonLevelAt(sl) + ")   확정까지 " +
			(Balance.PityEvery - player.SummonCount % Balance.PityEvery) + "회";
		summonOneBtn.interactable = player.Tickets >= 1;
		summonTenBtn.interactable = player.Tickets >= 10;
		summonAllBtn.interactable = player.Tickets >= 1;
		// The odds table is rebuilt each frame while open, so it follows summon-level changes.
		if (chanceDialog.activeSelf) UpdateChanceText();
	}

	/// <summary>
	/// A single reusable toast 120 units above centre. ShowToast replaces its text, and Update
	/// hides it after toastTime runs out.
	/// </summary>
	void BuildToast()
	{
		var box = ui.Box("Toast", root, new Color(0, 0, 0, 0.8f), 16);
		UiKit.Pin(box.rectTransform, 0.5f, 0.5f, 620, 70, 0, 120);
		toastText = ui.Label(box.transform, "", 30, Color.white, TextAnchor.MiddleCenter, false);
		toast = box.gameObject;
		toast.SetActive(false);
	}

	/// <summary>
	/// The dungeon dialog lists every dungeon first, then the raid row, then the tower row, all on
	/// a 182-unit pitch from y -100.
	/// </summary>
	void BuildDungeonDialog()
	{
		var box = DialogFrame("DungeonDialog", "던전·토벌", 980, 844, out dungeonDialog);
		BuildRaidRow(box);
		BuildTowerRow(box);
		for (int i = 0; i < Balance.Dungeons.Length; i++)
		{
			int kind = i;
			var row = ui.Box(Balance.Dungeons[i].Name, box, new Color32(232, 234, 240, 255), 14);
			UiKit.Pin(row.rectTransform, 0.5f, 1, 930, 170, 0, -100 - i * 182);
			dungeonInfo.Add(ui.Label(UiKit.Fill(ui.Rect("T", row.transform), 26, 12, 440, 12), "", 28, Ink, TextAnchor.MiddleLeft, false));

			var enter = ui.Button(row.transform, new Color32(255, 180, 80, 255), new Color32(235, 110, 30, 255), 12, () =>
			{
				// The dialog closes only if AutoBattle accepts the entry, so a refused entry
				// leaves it open.
				if (battle.EnterDungeon(kind)) dungeonDialog.SetActive(false);
			});
			UiKit.Pin(enter.transform, 1, 0.5f, 190, 100, -220, 0);
			ui.Label(enter.transform, "입장", 32, Color.white);
			dungeonEnter.Add(enter);

			var sweep = ui.Button(row.transform, new Color32(50, 205, 215, 255), new Color32(15, 150, 175, 255), 12, () =>
			{
				// Sweep returns the reward amount, and no toast is shown when it returns 0 or
				// less.
				int n = battle.SweepDungeon(kind);
				if (n > 0) ShowToast(Balance.Dungeons[kind].Name + " 소탕! " + Balance.Dungeons[kind].RewardName + " +" + n);
			});
			UiKit.Pin(sweep.transform, 1, 0.5f, 190, 100, -16, 0);
			ui.Label(sweep.transform, "소탕", 32, Color.white);
			dungeonSweep.Add(sweep);
		}
	}

	void BuildTowerRow(RectTransform box)
	{
		var row = ui.Box("Tower", box, new Color32(240, 226, 206, 255), 14);
		// The tower row sits one slot below the raid row, at index Dungeons.Length + 1.
		UiKit.Pin(row.rectTransform, 0.5f, 1, 930, 170, 0, -100 - (Balance.Dungeons.Length + 1) * 182);
		towerInfo = ui.Label(UiKit.Fill(ui.Rect("T", row.transform), 26, 12, 240, 12), "", 28, Ink, TextAnchor.MiddleLeft, false);
		towerEnter = ui.Button(row.transform, new Color32(255, 180, 80, 255), new Color32(235, 110, 30, 255), 12, () =>
		{
			if (battle.EnterTower()) dungeonDialog.SetActive(false);
		});
		UiKit.Pin(towerEnter.transform, 1, 0.5f, 190, 100, -16, 0);
		ui.Label(towerEnter.transform, "도전", 32, Color.white);
	}

	void BuildRaidRow(RectTransform box)
	{
		var row = ui.Box("Raid", box, new Color32(214, 220, 240, 255), 14);
		// The raid row takes the slot right after the last dungeon, at index Dungeons.Length.
		UiKit.Pin(row.rectTransform, 0.5f, 1, 930, 170, 0, -100 - Balance.Dungeons.Length * 182);
		raidInfo = ui.Label(UiKit.Fill(ui.Rect("T", row.transform), 26, 12, 440, 12), "", 28, Ink, TextAnchor.MiddleLeft, false);
		raidEnter = ui.Button(row.transform, new Color32(150, 120, 240, 255), new Color32(100, 70, 200, 255), 12, () =>
		{
			if (battle.EnterRaid()) dungeonDialog.SetActive(false);
		});
		UiKit.Pin(raidEnter.transform, 1, 0.5f, 190, 100, -220, 0);
		ui.Label(raidEnter.transform, "토벌", 32, Color.white);
		raidSweep = ui.Button(row.transform, new Color32(50, 205, 215, 255), new Color32(15, 150, 175, 255), 12, () =>
		{
			// A sweep without a result (null) shows nothing. A result goes to the same toast the
			// RaidFinished event uses.
			var result = battle.SweepRaid();
			if (result.HasValue) ShowRaidResult(result.Value);
		});
		UiKit.Pin(raidSweep.transform, 1, 0.5f, 190, 100, -16, 0);
		ui.Label(raidSweep.transform, "소탕", 32, Color.white);
	}

	/// <summary>
	/// The companion ticket and cube parts are appended only when their amounts are positive.
	/// </summary>
	void ShowRaidResult(RaidResult r)
	{
		ShowToast("폭풍의 여왕 " + r.Level + "단계 " + (r.Won ? "토벌!" : "실패") + " 주문서 +" + r.Scrolls +
			(r.CompanionTickets > 0 ? ", 동료 소환권 +" + r.CompanionTickets : "") +
			(r.Cubes > 0 ? ", 큐브 +" + r.Cubes : ""));
	}

	/// <summary>
	/// Vertical pitch of mission rows. BuildBuffs also uses it as the height of the note label in
	/// the buff dialog.
	/// </summary>
	const float MissionRowStep = 90;

	void BuildMissionDialog()
	{
		var box = DialogFrame("MissionDialog", "오늘의 임무", 980, 724, out missionDialog);
		for (int i = 0; i < Balance.Missions.Length; i++)
		{
			int index = i;
			var row = ui.Box(Balance.Missions[i].Name, box, new Color32(232, 234, 240, 255), 12);
			UiKit.Pin(row.rectTransform, 0.5f, 1, 930, 84, 0, -94 - i * MissionRowStep);
			missionInfo.Add(ui.Label(UiKit.Fill(ui.Rect("T", row.transform), 22, 4, 220, 4), "", 26, Ink, TextAnchor.MiddleLeft, false));
			var btn = ui.Button(row.transform, new Color32(150, 215, 70, 255), new Color32(95, 170, 40, 255), 10, () =>
			{
				// Claim does no UI work here; UpdateDaily refreshes the row and the red dot on the
				// next frame.
				player.ClaimMission(index);
			});
			UiKit.Pin(btn.transform, 1, 0.5f, 190, 62, -12, 0);
			missionClaimText.Add(ui.Label(btn.transform, "", 28, Color.white));
			missionClaim.Add(btn);
		}
		missionAll = ui.Button(box, new Color32(50, 205, 215, 255), new Color32(15, 150, 175, 255), 12,
			() => player.ClaimAllMissions());
		UiKit.Pin(missionAll.transform, 0.5f, 0, 300, 64, 0, 14);
		ui.Label(missionAll.transform, "모두 받기", 30, Color.white, TextAnchor.MiddleCenter);
	}

	/// <summary>
	/// Builds one potential row per gear slot. The roll button and the accept/keep pair share the
	/// row's right end; UpdatePotential shows one set or the other, based on whether a roll result
	/// is pending.
	/// </summary>
	void BuildPotentialDialog()
	{
		var box = DialogFrame("PotentialDialog", "잠재 옵션", 1240, 860, out potentialDialog);
		var head = UiKit.Pin(ui.Rect("Head", box), 0.5f, 1, 1180, 60, 0, -90);
		potentialHead = ui.Label(UiKit.Fill(ui.Rect("T", head), 0, 0, 240, 0), "", 25, Ink, TextAnchor.MiddleLeft, false);
		potentialAll = ui.Button(head, new Color32(50, 205, 215, 255), new Color32(15, 150, 175, 255), 10,
		() => ShowToast("옵션 " + player.RollAllPotentials(gearRng) + "개를 더 좋게 바꿨습니다"));
		UiKit.Pin(potentialAll.transform, 1, 0.5f, 220, 56, 0, 0);
		ui.Label(potentialAll.transform, "모두 굴리기", 26, Color.white);

		for (int i = 0; i < Balance.GearSlots.Length; i++)
		{
			int slot = i;
			var row = ui.Box("Potential", box, new Color32(232, 234, 240, 255), 10);
			UiKit.Pin(row.rectTransform, 0.5f, 1, 1190, 78, 0, -156 - i * 85);
			UiKit.Pin(ui.Icon(row.transform, "Sprites/icon/g" + i).rectTransform, 0, 0.5f, 60, 60, 10, 0);
			potentialRows.Add(ui.Label(UiKit.Fill(ui.Rect("T", row.transform), 84, 2, 300, 2), "", 24, Ink, TextAnchor.MiddleLeft, false));
			var roll = ui.Button(row.transform, new Color32(150, 120, 240, 255), new Color32(100, 70, 200, 255), 10, () =>
			{
				player.RollPotential(slot, gearRng);
			});
			UiKit.Pin(roll.transform, 1, 0.5f, 280, 60, -8, 0);
			ui.Label(roll.transform, "큐브 1개로 굴리기", 25, Color.white);
			potentialRoll.Add(roll);
			var accept = ui.Button(row.transform, new Color32(150, 215, 70, 255), new Color32(95, 170, 40, 255), 10,
				() => player.AcceptPotential(slot));
			UiKit.Pin(accept.transform, 1, 0.5f, 136, 60, -152, 0);
			ui.Label(accept.transform, "바꾸기", 25, Color.white);
			potentialAccept.Add(accept);
			var keep = ui.Button(row.transform, new Color32(120, 125, 140, 255), new Color32(85, 90, 105, 255), 10,
				() => player.KeepPotential(slot));
			UiKit.Pin(keep.transform, 1, 0.5f, 136, 60, -8, 0);
			ui.Label(keep.transform, "되돌리기", 25, Color.white);
			potentialKeep.Add(keep);
		}
	}

	/// <summary>
	/// Runs every frame but returns at once unless the potential dialog is open.
	/// </summary>
	void UpdatePotential()
	{
		if (!potentialDialog.activeSelf) return;
		var odds = new List<string>();
		for (int i = 0; i < Balance.PotentialGrades.Length; i++)
			odds.Add(Balance.PotentialGrades[i] + " " + (Balance.PotentialChances[i] * 100).ToString("0") + "%");
		potentialHead.text = "큐브 " + player.Cubes + "개 · 토벌에서 얻습니다\n" +
			"<size=21>" + string.Join(", ", odds) + " · 10번 안 오르면 다음은 반드시 오릅니다</size>";
		bool anyRoll = false;
		for (int i = 0; i < potentialRows.Count; i++)
		{
			bool pending = player.HasPending(i);
			string cur = player.PotGrades[i] > 0 ? Balance.PotentialDesc(player.PotKinds[i], player.PotGrades[i]) : "<color=#787C87>옵션 없음</color>";
			double gain = player.PendingPowerGain(i);
			// A row shows one of three forms: no gear, a pending roll (current option, arrow, new
			// option and power change), or just the current option.
			potentialRows[i].text = !player.HasGear(i) ? Balance.GearSlots[i] + "  <color=#787C87>장비 없음</color>"
				: pending
				? Balance.GearSlots[i] + "  " + cur + "\n<size=23>→ " + Balance.PotentialDesc(player.PotPendKinds[i], player.PotPendGrades[i]) +
				  "  <color=#" + (gain >= 0 ? "2E8B3D" : "C8323C") + ">전투력 " + (gain >= 0 ? "+" : "") + gain.ToString("N0") + "</color></size>"
				: Balance.GearSlots[i] + "  " + cur;
			potentialRoll[i].gameObject.SetActive(!pending);
			potentialRoll[i].interactable = player.CanRollPotential(i);
			potentialAccept[i].gameObject.SetActive(pending);
			potentialKeep[i].gameObject.SetActive(pending);
			// "Roll all" stays enabled while at least one slot can be rolled.
			anyRoll |= player.CanRollPotential(i);
		}
		potentialAll.interactable = anyRoll;
	}

	/// <summary>
	/// The menu dialog has three page buttons. Patch notes and the roadmap share noticeText; the
	/// settings panel covers the same area and OpenNotice shows one or the other.
	/// </summary>
	void BuildNoticeDialog()
	{
		var box = DialogFrame("NoticeDialog", "메뉴", 1120, 800, out noticeDialog);
		noticePatch = ui.Button(box, new Color32(50, 205, 215, 255), new Color32(15, 150, 175, 255), 10,
			() => OpenNotice(0));
		UiKit.Pin(noticePatch.transform, 0.5f, 1, 240, 60, -250, -94);
		ui.Label(noticePatch.transform, "패치 노트", 27, Color.white);
		noticeRoad = ui.Button(box, new Color32(50, 205, 215, 255), new Color32(15, 150, 175, 255), 10,
			() => OpenNotice(1));
		UiKit.Pin(noticeRoad.transform, 0.5f, 1, 240, 60, 0, -94);
		ui.Label(noticeRoad.transform, "로드맵", 27, Color.white);
		noticeSettings = ui.Button(box, new Color32(50, 205, 215, 255), new Color32(15, 150, 175, 255), 10,
			() => OpenNotice(2));
		UiKit.Pin(noticeSettings.transform, 0.5f, 1, 240, 60, 250, -94);
		ui.Label(noticeSettings.transform, "설정", 27, Color.white);
		noticeText = ui.Label(UiKit.Fill(ui.Rect("T", box), 44, 20, 44, 170), "", 25, Ink,
			TextAnchor.UpperLeft, false);
		// Settings rows stack at 0, -112, -224 and -336, for effects volume, music, save erase and
		// account, with the version line at -448.
		var settings = UiKit.Fill(ui.Rect("Settings", box), 44, 20, 44, 170);
		settingsPanel = settings.gameObject;
		var volBox = ui.Box("Volume", settings, new Color32(232, 234, 240, 255), 10);
		UiKit.Pin(volBox.rectTransform, 0.5f, 1, 1030, 96, 0, 0);
		volumeText = ui.Label(UiKit.Fill(ui.Rect("T", volBox.transform), 24, 2, 300, 2), "", 28, Ink, TextAnchor.MiddleLeft, false);
		volumeDown = ui.Button(volBox.transform, new Color32(120, 125, 140, 255), new Color32(85, 90, 105, 255), 10,
			() => StepVolume(-1));
		UiKit.Pin(volumeDown.transform, 1, 0.5f, 120, 68, -146, 0);
		ui.Label(volumeDown.transform, "-", 38, Color.white);
		volumeUp = ui.Button(volBox.transform, new Color32(50, 205, 215, 255), new Color32(15, 150, 175, 255), 10,
			() => StepVolume(1));
		UiKit.Pin(volumeUp.transform, 1, 0.5f, 120, 68, -14, 0);
		ui.Label(volumeUp.transform, "+", 38, Color.white);
		var musBox = ui.Box("Music", settings, new Color32(232, 234, 240, 255), 10);
		UiKit.Pin(musBox.rectTransform, 0.5f, 1, 1030, 96, 0, -112);
		musicText = ui.Label(UiKit.Fill(ui.Rect("T", musBox.transform), 24, 2, 300, 2), "", 28, Ink, TextAnchor.MiddleLeft, false);
		musicDown = ui.Button(musBox.transform, new Color32(120, 125, 140, 255), new Color32(85, 90, 105, 255), 10,
			() => StepMusic(-1));
		UiKit.Pin(musicDown.transform, 1, 0.5f, 120, 68, -146, 0);
		ui.Label(musicDown.transform, "-", 38, Color.white);
		musicUp = ui.Button(musBox.transform, new Color32(50, 205, 215, 255), new Color32(15, 150, 175, 255), 10,
			() => StepMusic(1));
		UiKit.Pin(musicUp.transform, 1, 0.5f, 120, 68, -14, 0);
		ui.Label(musicUp.transform, "+", 38, Color.white);
		var eraseBox = ui.Box("Erase", settings, new Color32(232, 234, 240, 255), 10);
		UiKit.Pin(eraseBox.rectTransform, 0.5f, 1, 1030, 96, 0, -224);
		eraseWarning = ui.Label(UiKit.Fill(ui.Rect("T", eraseBox.transform), 24, 2, 330, 2), "", 25, Ink, TextAnchor.MiddleLeft, false);
		eraseButton = ui.Button(eraseBox.transform, new Color32(235, 95, 90, 255), new Color32(190, 50, 55, 255), 10,
			PressErase);
		UiKit.Pin(eraseButton.transform, 1, 0.5f, 300, 68, -14, 0);
		eraseLabel = ui.Label(eraseButton.transform, "", 27, Color.white);
		var accountBox = ui.Box("Account", settings, new Color32(232, 234, 240, 255), 10);
		UiKit.Pin(accountBox.rectTransform, 0.5f, 1, 1030, 96, 0, -336);
		accountText = ui.Label(UiKit.Fill(ui.Rect("T", accountBox.transform), 24, 2, 480, 2), "", 25, Ink, TextAnchor.MiddleLeft, false);
		// The account button calls whatever accountAction InitAccount supplied, and does nothing
		// before that.
		accountButton = ui.Button(accountBox.transform, new Color32(120, 125, 140, 255), new Color32(85, 90, 105, 255), 10,
			() => accountAction?.Invoke());
		UiKit.Pin(accountButton.transform, 1, 0.5f, 200, 68, -236, 0);
		accountLabel = ui.Label(accountButton.transform, "", 27, Color.white);
		withdrawButton = ui.Button(accountBox.transform, new Color32(235, 95, 90, 255), new Color32(190, 50, 55, 255), 10,
			PressWithdraw);
		UiKit.Pin(withdrawButton.transform, 1, 0.5f, 210, 68, -14, 0);
		withdrawLabel = ui.Label(withdrawButton.transform, "", 27, Color.white);
		ui.Label(UiKit.Pin(ui.Rect("Version", settings), 0.5f, 1, 1030, 44, 0, -448),
			"버전 " + Application.version + " · 음악과 효과음은 코드로 만들었습니다", 24,
			new Color32(120, 124, 135, 255), TextAnchor.MiddleLeft, false);
	}

	/// <summary>
	/// Opens the menu dialog on a page: 0 for patch notes, 1 for the roadmap, 2 for settings. It
	/// marks notices seen, which clears the menu dot on the next Update.
	/// </summary>
	void OpenNotice(int page)
	{
		noticeDialog.SetActive(true);
		player.MarkNoticeSeen();
		// The button for the current page is disabled, so it reads as selected.
		noticePatch.interactable = page != 0;
		noticeRoad.interactable = page != 1;
		noticeSettings.interactable = page != 2;
		noticeText.gameObject.SetActive(page != 2);
		settingsPanel.SetActive(page == 2);
		// Reopening or switching pages disarms both confirmations, so a delete never needs only
		// one press after leaving the page.
		eraseArmed = false;
		withdrawArmed = false;
		RefreshSettings();
		var text = new StringBuilder();
		if (page == 0)
		{
			// Shows the first ShownPatches patch notes, capped at the number that exist.
			for (int i = 0; i < Mathf.Min(Notices.ShownPatches, Notices.Patches.Length); i++)
			{
				var note = Notices.Patches[i];
				text.Append("<b>" + note.Number + "차 · " + note.Title + "</b>\n");
				foreach (string line in note.Lines)
					text.Append("· " + line + "\n");
				text.Append('\n');
			}
		}
		else
		{
			// Every page other than 0 builds the roadmap text. On page 2 the label holding it is
			// hidden.
			text.Append("<b>만든 것</b>\n");
			foreach (string line in Notices.RoadmapDone)
				text.Append("· " + line + "\n");
			text.Append("\n<b>만들 것</b> (순서는 바뀔 수 있습니다)\n");
			foreach (string line in Notices.RoadmapNext)
				text.Append("· " + line + "\n");
		}
		noticeText.text = text.ToString();
	}

	/// <summary>
	/// Supplies the audio controls and the save-erase callback. Until this runs, RefreshSettings
	/// returns early and the settings labels stay blank.
	/// </summary>
	public void InitSettings(GameAudio audio, Action erase)
	{
		sound = audio;
		eraseSave = erase;
	}

	/// <summary>
	/// A null nick means a guest: the account button reads as login. The delete button is shown
	/// only when a withdraw callback is given.
	/// </summary>
	public void InitAccount(string nick, Action action, Action withdraw)
	{
		accountNick = nick;
		accountAction = action;
		withdrawAction = withdraw;
		accountLabel.text = nick == null ? "로그인" : "로그아웃";
		withdrawButton.gameObject.SetActive(withdraw != null);
		RefreshSettings();
	}

	/// <summary>
	/// The first press arms and relabels; the second calls withdrawAction. OpenNotice disarms it
	/// whenever the dialog is reopened or a page is switched.
	/// </summary>
	void PressWithdraw()
	{
		if (withdrawArmed)
		{
			withdrawAction?.Invoke();
			return;
		}
		withdrawArmed = true;
		RefreshSettings();
	}

	/// <summary>
	/// Volume changes go through GameAudio, then the labels and button limits are refreshed.
	/// </summary>
	void StepVolume(int steps)
	{
		sound.ChangeVolume(steps);
		RefreshSettings();
	}

	void StepMusic(int steps)
	{
		sound.ChangeMusicVolume(steps);
		RefreshSettings();
	}

	/// <summary>
	/// Same two-press flow as PressWithdraw, calling eraseSave on the second press.
	/// </summary>
	void PressErase()
	{
		if (eraseArmed)
		{
			eraseSave();
			return;
		}
		eraseArmed = true;
		RefreshSettings();
	}

	/// <summary>
	/// Rewrites every settings label. The down and up buttons disable at volume 0 and 1.
	/// </summary>
	void RefreshSettings()
	{
		if (sound == null) return;
		volumeText.text = "효과음 " + (sound.Volume * 100).ToString("0") + "%";
		musicText.text = "배경 음악 " + (sound.MusicVolume * 100).ToString("0") + "%";
		musicDown.interactable = sound.MusicVolume > 0;
		musicUp.interactable = sound.MusicVolume < 1;
		volumeDown.interactable = sound.Volume > 0;
		volumeUp.interactable = sound.Volume < 1;
		eraseLabel.text = eraseArmed ? "정말 지우기" : "저장 지우기";
		withdrawLabel.text = withdrawArmed ? "정말 삭제" : "계정 삭제";
		// The armed withdraw warning takes priority over the guest and logged-in descriptions.
		accountText.text = withdrawArmed ? "<color=#C8323C>계정과 서버 저장이 사라집니다.\n한 번 더 누르면 삭제합니다.</color>"
			: accountNick == null ? "게스트로 플레이 중입니다.\n진행은 이 기기에만 저장됩니다."
			: accountNick + " 계정으로 접속 중입니다.";
		eraseWarning.text = eraseArmed ? "<color=#C8323C>모든 진행이 사라지고 되돌릴 수 없습니다.\n한 번 더 누르면 지웁니다.</color>"
			: "진행을 모두 지우고 처음부터 시작합니다.";
	}

	/// <summary>
	/// One shop row per Balance.Shop entry, on an 88-unit pitch from y -156. Buy calls PlayerData
	/// directly.
	/// </summary>
	void BuildShopDialog()
	{
		var box = DialogFrame("ShopDialog", "상점", 1120, 800, out shopDialog);
		shopHead = ui.Label(UiKit.Pin(ui.Rect("Head", box), 0.5f, 1, 1060, 60, 0, -90), "", 26, Ink, TextAnchor.MiddleLeft, false);
		for (int i = 0; i < Balance.Shop.Length; i++)
		{
			int item = i;
			var row = ui.Box("Shop", box, new Color32(232, 234, 240, 255), 10);
			UiKit.Pin(row.rectTransform, 0.5f, 1, 1070, 78, 0, -156 - i * 88);
			shopRows.Add(ui.Label(UiKit.Fill(ui.Rect("T", row.transform), 24, 2, 300, 2), "", 25, Ink, TextAnchor.MiddleLeft, false));
			var buy = ui.Button(row.transform, new Color32(255, 180, 80, 255), new Color32(235, 110, 30, 255), 10,
				() => player.BuyShop(item));
			UiKit.Pin(buy.transform, 1, 0.5f, 270, 60, -8, 0);
			shopBuyLabels.Add(ui.Label(buy.transform, "", 25, Color.white));
			shopBuy.Add(buy);
		}
	}

	void UpdateShop()
	{
		// The shop dot updates every frame even while the dialog is closed.
		shopDot.enabled = player.AnyShopFree;
		if (!shopDialog.activeSelf) return;
		shopHead.text = "골드 " + Balance.Format(player.Gold) + " · 하루 한도는 매일 초기화됩니다";
		for (int i = 0; i < shopRows.Count; i++)
		{
			var item = Balance.Shop[i];
			bool open = player.ShopUnlocked(i);
			shopRows[i].text = open
				? item.Name + " ×" + item.Amount + "  <size=22><color=#787C87>오늘 " + player.ShopLeft(i) + "/" + item.Limit + "</color></size>"
				: "<color=#787C87>" + item.Name + " · 스테이지 " + item.UnlockStage + "에서 열립니다</color>";
			// Locked items show their unlock stage and hide the buy button.
			shopBuy[i].gameObject.SetActive(open);
			shopBuy[i].interactable = player.CanBuyShop(i);
			// The buy label shows the day's limit as spent when none are left, the free label when
			// GoldKills is 0 or less, and the gold cost otherwise.
			shopBuyLabels[i].text = player.ShopLeft(i) <= 0 ? "오늘 끝"
				: item.GoldKills <= 0 ? "무료로 받기"
				: "골드 " + Balance.Format(player.ShopCost(i));
		}
	}

	/// <summary>
	/// Builds one row per ability line with a lock toggle. Roll, accept and keep sit at the bottom,
	/// and UpdateAbility shows roll or the accept/keep pair, never both.
	/// </summary>
	void BuildAbilityDialog()
	{
		var box = DialogFrame("AbilityDialog", "어빌리티", 1240, 640, out abilityDialog);
		var head = UiKit.Pin(ui.Rect("Head", box), 0.5f, 1, 1180, 60, 0, -90);
		abilityHead = ui.Label(UiKit.Fill(ui.Rect("T", head), 0, 0, 240, 0), "", 25, Ink, TextAnchor.MiddleLeft, false);
		abilityAll = ui.Button(head, new Color32(50, 205, 215, 255), new Color32(15, 150, 175, 255), 10,
			() => ShowToast("어빌리티를 " + player.RollAllAbilities(gearRng) + "번 더 좋게 바꿨습니다"));
		UiKit.Pin(abilityAll.transform, 1, 0.5f, 220, 56, 0, 0);
		ui.Label(abilityAll.transform, "모두 굴리기", 26, Color.white);
		for (int i = 0; i < Balance.AbilityLineStages.Length; i++)
		{
			int line = i;
			var row = ui.Box("Ability", box, new Color32(232, 234, 240, 255), 10);
			UiKit.Pin(row.rectTransform, 0.5f, 1, 1190, 84, 0, -160 - i * 92);
			abilityRows.Add(ui.Label(UiKit.Fill(ui.Rect("T", row.transform), 24, 2, 170, 2), "", 25, Ink, TextAnchor.MiddleLeft, false));
			var lockBtn = ui.Button(row.transform, new Color32(120, 125, 140, 255), new Color32(85, 90, 105, 255), 10,
				() => player.ToggleAbilityLock(line));
			UiKit.Pin(lockBtn.transform, 1, 0.5f, 140, 60, -10, 0);
			abilityLockLabels.Add(ui.Label(lockBtn.transform, "", 25, Color.white));
			abilityLocks.Add(lockBtn);
		}
		abilityRoll = ui.Button(box, new Color32(240, 170, 60, 255), new Color32(205, 125, 25, 255), 10,
			() => player.RollAbility(gearRng));
		UiKit.Pin(abilityRoll.transform, 0.5f, 0, 360, 70, 0, 36);
		ui.Label(abilityRoll.transform, "굴리기", 28, Color.white);
		abilityAccept = ui.Button(box, new Color32(150, 215, 70, 255), new Color32(95, 170, 40, 255), 10,
			() => player.AcceptAbility());
		UiKit.Pin(abilityAccept.transform, 0.5f, 0, 240, 70, -130, 36);
		ui.Label(abilityAccept.transform, "바꾸기", 28, Color.white);
		abilityKeep = ui.Button(box, new Color32(120, 125, 140, 255), new Color32(85, 90, 105, 255), 10,
			() => player.KeepAbility());
		UiKit.Pin(abilityKeep.transform, 0.5f, 0, 240, 70, 130, 36);
		ui.Label(abilityKeep.transform, "되돌리기", 28, Color.white);
	}

	/// <summary>
	/// Refreshes the ability dialog, returning at once unless it is open.
	/// </summary>
	void UpdateAbility()
	{
		if (!abilityDialog.activeSelf) return;
		bool pending = player.AbilityPending;
		double gain = player.AbilityPowerGain;
		string sub = pending
			? "결과를 고르세요 · <color=#" + (gain >= 0 ? "2E8B3D" : "C8323C") + ">전투력 " + (gain >= 0 ? "+" : "") + gain.ToString("N0") + "</color>"
			: "한 번에 훈장 " + player.AbilityCost + "개 · 잠근 줄마다 비용이 오릅니다";
		abilityHead.text = "명예 훈장 " + player.Medals + "개 · 보스 첫 돌파와 출석에서 얻습니다\n<size=21>" + sub + "</size>";
		for (int i = 0; i < abilityRows.Count; i++)
		{
			bool open = player.AbilityLineOpen(i);
			string cur = player.AbilityGrades[i] > 0 ? Balance.AbilityDesc(player.AbilityKinds[i], player.AbilityGrades[i]) : "<color=#787C87>옵션 없음</color>";
			// A closed line shows its unlock stage; a line with a pending grade above 0 shows
			// current and new options; any other line shows its current option.
			abilityRows[i].text = !open ? "<color=#787C87>스테이지 " + Balance.AbilityLineStages[i] + "에서 열립니다</color>"
				: player.AbilityPendGrades[i] > 0
				? cur + "\n<size=23>→ " + Balance.AbilityDesc(player.AbilityPendKinds[i], player.AbilityPendGrades[i]) + "</size>"
				: cur;
			abilityLocks[i].gameObject.SetActive(open);
			// Locks cannot change while a roll is pending, or on a line with no option yet.
			abilityLocks[i].interactable = !pending && player.AbilityGrades[i] > 0;
			abilityLockLabels[i].text = player.AbilityLocks[i] ? "잠김" : "잠그기";
		}
		abilityRoll.gameObject.SetActive(!pending);
		abilityRoll.interactable = player.CanRollAbility;
		abilityAccept.gameObject.SetActive(pending);
		abilityKeep.gameObject.SetActive(pending);
		// "Roll all" stays enabled while a roll is pending as well as while a new roll is
		// affordable.
		abilityAll.interactable = player.CanRollAbility || pending;
	}

	/// <summary>
	/// One row per job path. The row's button first tries to promote along that path, and falls
	/// back to ChangeJob when Promote returns false.
	/// </summary>
	void BuildJobDialog()
	{
		var box = DialogFrame("JobDialog", "전직", 1120, 640, out jobDialog);
		for (int i = 0; i < Balance.Jobs.Length; i++)
		{
			int path = i;
			var row = ui.Box(Balance.Jobs[i].Art, box, new Color32(232, 234, 240, 255), 14);
			UiKit.Pin(row.rectTransform, 0.5f, 1, 1070, 166, 0, -96 - i * 176);
			UiKit.Pin(ui.Icon(row.transform, "Sprites/hero/" + Balance.Jobs[i].Art + "_0").rectTransform, 0, 0.5f, 140, 140, 14, 0);
			var info = ui.Label(UiKit.Fill(ui.Rect("T", row.transform), 170, 8, 230, 8), "", 26, Ink, TextAnchor.MiddleLeft, false);
			info.horizontalOverflow = HorizontalWrapMode.Wrap;
			jobInfo.Add(info);
			var act = ui.Button(row.transform, new Color32(150, 120, 240, 255), new Color32(100, 70, 200, 255), 12, () =>
			{
				if (!player.Promote(path)) player.ChangeJob(path);
			});
			UiKit.Pin(act.transform, 1, 0.5f, 200, 100, -16, 0);
			jobActionText.Add(ui.Label(act.transform, "", 30, Color.white));
			jobAction.Add(act);
		}
	}

	/// <summary>
	/// Keeps job visuals current every frame, reloading art and icons only when they change. The
	/// job rows are rebuilt only while the job dialog is open.
	/// </summary>
	void UpdateJob()
	{
		jobLabel.text = player.JobName;
		// The slot right after the regular skills is the job skill. It appears once the player has
		// a job tier or can promote.
		skillButtons[Balance.Skills.Length].gameObject.SetActive(player.JobTier > 0 || player.CanPromote);
		jobDot.enabled = player.CanPromote;
		// The promotion toast fires once per tier, since promptedTier remembers the last tier it
		// was shown for.
		if (player.CanPromote && promptedTier != player.JobTier)
		{
			promptedTier = player.JobTier;
			ShowToast("전직할 수 있습니다! 아래 직업 이름을 누르세요");
		}
		// Cached by art name, so Resources.Load runs only when the hero art actually changes.
		if (shownHeroArt != player.HeroArt)
		{
			shownHeroArt = player.HeroArt;
			var art = Resources.Load<Sprite>("Sprites/hero/" + shownHeroArt + "_0");
			foreach (var face in jobFaces) face.sprite = art;
		}
		if (shownJobIcon != player.JobPath)
		{
			shownJobIcon = player.JobPath;
			var icon = Resources.Load<Sprite>(player.Job.Icon);
			foreach (var image in jobSkillIcons) image.sprite = icon;
		}
		if (!jobDialog.activeSelf) return;
		for (int i = 0; i < Balance.Jobs.Length; i++)
		{
			var job = Balance.Jobs[i];
			// current marks the row of the path the player already holds, which requires tier 1 or
			// more.
			bool current = player.JobTier > 0 && player.JobPath == i;
			// At tier 0 every path offers promotion. After that, only the current path can promote
			// further.
			bool promote = player.CanPromote && (player.JobTier == 0 || current);
			// The current path shows its next tier when it can promote, and other rows show the
			// current tier, clamped to at least 1. At tier 2 on path 1 with promotion ready, row 1
			// describes tier 3 and the others tier 2.
			int tier = Mathf.Max(1, current && promote ? player.JobTier + 1 : player.JobTier);
			double mul = Balance.JobSkillMul(tier);
			jobInfo[i].text = job.Names[tier - 1] + "\n<size=23>" + Balance.JobDesc(i, tier) + "</size>\n<size=23>" +
				job.Skill.Name + ": 피해 " + (job.Skill.DamageMultiplier * mul * 100).ToString("0") + "% · 최대 " +
				job.Skill.Targets + "마리 · 재사용 " + job.Skill.Cooldown.ToString("0") + "초</size>";
			// && binds tighter than ||, so the button is enabled to promote, or to switch to a
			// different path once any tier is held.
			jobAction[i].interactable = promote || player.JobTier > 0 && !current;
			jobActionText[i].text = promote ? (player.JobTier + 1) + "차 전직"
				: player.JobTier == 0 ? "스테이지 61"
				: current ? "지금 직업" : "바꾸기";
		}
	}

	/// <summary>
	/// Updates the mission dot every frame, and fills the dungeon and mission dialogs only while
	/// each is open.
	/// </summary>
	void UpdateDaily()
	{
		missionDot.enabled = player.AnyMissionClaimable;
		if (dungeonDialog.activeSelf)
		{
			for (int i = 0; i < Balance.Dungeons.Length; i++)
			{
				var d = Balance.Dungeons[i];
				bool open = player.DungeonUnlocked(i);
				int best = player.DungeonBest[i];
				dungeonInfo[i].text = !open
					? d.Name + "\n<size=24>스테이지 " + d.UnlockStage + "에 열립니다</size>"
					: d.Name + "\n<size=24>오늘 " + player.DungeonLeft(i) + "/3회 남음 · 30초 동안 피해를 쌓습니다</size>\n<size=24>최고 " + best + "단계" +
					  (best > 0 ? " · 소탕 보상 " + d.RewardName + " +" + Balance.DungeonReward(i, best) : "") + "</size>";
				// Entering needs no other challenge, dungeon or raid in progress and a living
				// player. Sweeping only needs no dungeon or raid in progress.
				dungeonEnter[i].interactable = player.CanEnterDungeon(i) && !battle.InChallenge && !battle.InDungeon && !battle.InRaid && !battle.PlayerDead;
				dungeonSweep[i].interactable = player.CanSweep(i) && !battle.InDungeon && !battle.InRaid;
			}
			towerInfo.text = !player.TowerUnlocked
				? "무한의 탑\n<size=24>스테이지 121에 열립니다</size>"
				: "무한의 탑 " + (player.TowerWeekBest + 1) + "층부터\n<size=24>이번 주 " + player.TowerWeekBest + "층 · 최고 " + player.TowerBest +
				  "층 · 횟수 제한 없음\n처음 넘은 층마다 훈장 +3, 10층마다 큐브 +2</size>";
			// The tower uses battle.InFight instead of the separate challenge, dungeon and raid
			// checks.
			towerEnter.interactable = player.TowerUnlocked && !battle.InFight && !battle.PlayerDead;
			raidInfo.text = !player.RaidUnlocked
				? "폭풍의 여왕\n<size=24>스테이지 91에 열립니다</size>"
				: "폭풍의 여왕 " + (player.RaidBest + 1) + "단계\n<size=24>오늘 " + player.RaidLeft + "/2회 남음 · 60초 안에 쓰러뜨리세요</size>\n<size=24>이긴 단계 " +
				  player.RaidBest + " · 주문서, 동료 소환권, 큐브</size>";
			raidEnter.interactable = player.CanEnterRaid && !battle.InChallenge && !battle.InDungeon && !battle.InRaid && !battle.PlayerDead;
			raidSweep.interactable = player.CanSweepRaid && !battle.InDungeon && !battle.InRaid;
		}
		if (!missionDialog.activeSelf) return;
		for (int i = 0; i < Balance.Missions.Length; i++)
		{
			var m = Balance.Missions[i];
			bool active = player.MissionActive(i);
			// The all-rewards mission shows no progress counter.
			string progress = i == (int)Mission.AllRewards ? "" : "  " + player.MissionProgress[i] + "/" + m.Goal;
			missionInfo[i].text = m.Name + (active ? progress : "  (아직 열리지 않음)") + "\n<size=22>" + m.RewardName + " +" + m.Amount + "</size>";
			missionClaim[i].interactable = player.CanClaimMission(i);
			missionClaimText[i].text = player.MissionClaimed[i] ? "완료" : "받기";
		}
		missionAll.interactable = player.AnyMissionClaimable;
	}

	/// <summary>
	/// Hand-built reward dialog for offline progress. Its claim button only hides it; ShowOffline
	/// fills the text and opens it.
	/// </summary>
	void BuildOfflineDialog()
	{
		var shade = ui.Box("OfflineShade", root, new Color(0, 0, 0, 0.6f), 0);
		shade.raycastTarget = true;
		UiKit.Fill(shade.rectTransform, 0, 0, 0, 0);
		offlineDialog = shade.gameObject;
		var box = ui.Box("Box", shade.transform, Paper, 22);
		UiKit.Pin(box.rectTransform, 0.5f, 0.5f, 700, 600, 0, 0);
		var head = ui.Box("Head", box.transform, new Color32(50, 52, 60, 255), 18);
		UiKit.Pin(head.rectTransform, 0.5f, 1, 684, 76, 0, -8);
		ui.Label(head.transform, "방치 보상", 34, Color.white, TextAnchor.MiddleCenter, false);
		offlineText = ui.Label(UiKit.Fill(ui.Rect("T", box.transform), 44, 110, 44, 96), "", 32, Ink, TextAnchor.MiddleLeft, false);
		offlineClose = ui.Button(box.transform, new Color32(50, 205, 215, 255), new Color32(15, 150, 175, 255), 12,
			() => offlineDialog.SetActive(false));
		UiKit.Pin(offlineClose.transform, 0.5f, 0, 300, 84, 0, 18);
		ui.Label(offlineClose.transform, "받기", 34, Color.white);
		offlineDialog.SetActive(false);
	}

	public void ShowOffline(OfflineReward r, int levels)
	{
		// Seconds are truncated to whole minutes, then shown as hours plus minutes from 60 up.
		// 4000 seconds is 66 minutes, which shows as 1 hour 6 minutes.
		int minutes = (int)(r.Seconds / 60);
		string time = minutes >= 60 ? (minutes / 60) + "시간 " + (minutes % 60) + "분" : minutes + "분";
		// Adds the capped tag once the offline time reaches Offline.MaxSeconds.
		string cap = r.Seconds >= Offline.MaxSeconds ? " (최대)" : "";
		// The level and equipment lines appear only when their counts are positive.
		string level = levels > 0 ? "\n레벨 +" + levels : "";
		string drops = r.Drops > 0 ? "\n장비  " + Balance.Format(r.Drops) + "개 획득" : "";
		offlineText.text = time + cap + " 동안 사냥했어요\n\n처치  " + Balance.Format(r.Kills) + "마리\n골드  +" + Balance.Format(r.Gold) +
			"\n경험치  +" + Balance.Format(r.Exp) + "\n뽀송 포인트  +" + Balance.Format(r.Points) +
			"\n강화석  +" + Balance.Format(Math.Floor(r.Stones)) + drops + level;
		offlineDialog.SetActive(true);
	}

	/// <summary>
	/// Replaces any toast still showing and restarts its 1.6-second timer.
	/// </summary>
	public void ShowToast(string message)
	{
		toastText.text = message;
		toast.SetActive(true);
		// Moving the toast last among its siblings draws it above every dialog and window.
		toast.transform.SetAsLastSibling();
		toastTime = 1.6f;
	}

	/// <summary>
	/// Shows the windows for tab index (or none for -1), moves the glow, and resets the weapon or
	/// companion selection to what is equipped when those tabs open.
	/// </summary>
	void SelectTab(int index)
	{
		openTab = index;
		// Tabs 0 and 1 share the character window on the left, with the stat or gear window on the
		// right.
		leftWindow.SetActive(index == 0 || index == 1);
		statWindow.SetActive(index == 0);
		gearWindow.SetActive(index == 1);
		skillWindow.SetActive(index == 2);
		fullWindow.SetActive(index >= 3);
		if (index >= 3) fullTitle.text = TabNames[index];
		weaponPanel.SetActive(index == 3);
		// The placeholder is hidden for every tab, so the full window shows only the weapon or
		// companion panel.
		fullPlaceholder.SetActive(false);
		companionPanel.SetActive(index == 4);
		// A negative MainCompanion or EquippedWeapon means nothing is set, and the earlier
		// selection is kept.
		if (index == 4 && player.MainCompanion >= 0) selectedCompanion = player.MainCompanion;
		if (index == 3 && player.EquippedWeapon >= 0) selectedWeapon = player.EquippedWeapon;
		for (int i = 0; i < tabGlows.Count; i++)
			tabGlows[i].enabled = i == index;
	}

	public bool OfflineOpen { get { return offlineDialog.activeSelf; } }
	public Vector2 OfflineCloseScreenPos { get { return Center(offlineClose.transform); } }
	public Vector2 PointButtonScreenPos { get { return Center(pointButtons[0].transform); } }
	public Vector2 CompanionTenScreenPos { get { return Center(companionTenBtn.transform); } }
	public Vector2 CompanionAutoScreenPos { get { return Center(companionAutoBtn.transform); } }
	public Vector2 StarAllScreenPos { get { return Center(starAllBtn.transform); } }
	public Vector2 SummonTenScreenPos { get { return Center(summonTenBtn.transform); } }
	public Vector2 MergeScreenPos { get { return Center(mergeBtn.transform); } }
	public Vector2 UpgradeScreenPos { get { return Center(upgradeBtn.transform); } }

	public void OpenTabForTest(int i)
	{
		SelectTab(i);
	}

	public void OpenChanceForTest()
	{
		chanceDialog.SetActive(true);
	}

	/// <summary>
	/// Moves the canvas from overlay to camera space on plane 1 of cam, so the HUD renders through
	/// that camera.
	/// </summary>
	public void RenderThrough(Camera cam)
	{
		var canvas = root.GetComponent<Canvas>();
		canvas.renderMode = RenderMode.ScreenSpaceCamera;
		canvas.worldCamera = cam;
		canvas.planeDistance = 1;
	}

	public int OpenTab { get { return openTab; } }

	/// <summary>
	/// Returns the screen point of a RectTransform's centre. The null camera makes
	/// RectTransformUtility treat the world point as overlay-canvas coordinates.
	/// </summary>
	static Vector2 Center(Transform t)
	{
		var r = (RectTransform)t;
		return RectTransformUtility.WorldToScreenPoint(null, r.TransformPoint(r.rect.center));
	}

	public Vector2 TabScreenPos(int i)
	{
		return Center(tabButtons[i]);
	}

	public Vector2 TrainButtonScreenPos { get { return Center(atkBtn.transform); } }
	public Vector2 ChallengeScreenPos { get { return Center(challenge.transform); } }
	/// <summary>
	/// These helpers open dialogs or press the first dungeon's enter button directly, skipping the
	/// normal click path.
	/// </summary>
	public void OpenDungeonForTest() { dungeonDialog.SetActive(true); }
	public void OpenMissionForTest() { missionDialog.SetActive(true); }
	public void PressDungeonEnterForTest() { dungeonEnter[0].onClick.Invoke(); }
	public Vector2 TopIconScreenPos(int i) { return Center(topIcons[i].transform); }
	public Vector2 RaidEnterScreenPos { get { return Center(raidEnter.transform); } }
	public Vector2 JobButtonScreenPos { get { return Center(jobButton.transform); } }
	public Vector2 JobActionScreenPos(int i) { return Center(jobAction[i].transform); }
	public bool JobOpen { get { return jobDialog.activeSelf; } }
	public void OpenPotentialForTest() { potentialDialog.SetActive(true); }
	public void ToastForTest(string message) { ShowToast(message); }
	public void OpenAbilityForTest() { abilityDialog.SetActive(true); }
	public Vector2 ShopBuyScreenPos(int i) { return Center(shopBuy[i].transform); }
	public bool ShopOpen { get { return shopDialog.activeSelf; } }
	public Vector2 MenuScreenPos { get { return Center(menuButton.transform); } }
	public Vector2 NoticeRoadScreenPos { get { return Center(noticeRoad.transform); } }
	public bool NoticeOpen { get { return noticeDialog.activeSelf; } }
	public void OpenSettingsForTest() { OpenNotice(2); }
	public Vector2 MusicDownScreenPos { get { return Center(musicDown.transform); } }
	public Vector2 VolumeUpScreenPos { get { return Center(volumeUp.transform); } }
	public Vector2 EraseScreenPos { get { return Center(eraseButton.transform); } }
	public Vector2 AbilityRollScreenPos { get { return Center(abilityRoll.transform); } }
	public Vector2 AbilityKeepScreenPos { get { return Center(abilityKeep.transform); } }
	public Vector2 AbilityLockScreenPos(int i) { return Center(abilityLocks[i].transform); }
	public Vector2 PotentialRollScreenPos(int i) { return Center(potentialRoll[i].transform); }
	public Vector2 PotentialKeepScreenPos(int i) { return Center(potentialKeep[i].transform); }
	public bool DungeonOpen { get { return dungeonDialog.activeSelf; } }
	public Vector2 TowerEnterScreenPos { get { return Center(towerEnter.transform); } }
	public bool MissionOpen { get { return missionDialog.activeSelf; } }
	public void CloseOfflineForTest() { offlineDialog.SetActive(false); }
	public void HideToastForTest() { toast.SetActive(false); }

	/// <summary>
	/// Closes the dungeon, mission and job dialogs together.
	/// </summary>
	public void CloseDailyForTest()
	{
		dungeonDialog.SetActive(false);
		missionDialog.SetActive(false);
		jobDialog.SetActive(false);
	}

	/// <summary>
	/// Per-frame refresh. It handles the toast timer, top bar, stage bar, daily and buff widgets,
	/// job and dialog updates, status bars and skill slots. The open tab's windows are refreshed
	/// only when a tab is open.
	/// </summary>
	void Update()
	{
		// The toast timer only runs while the toast is visible, so a hidden toast keeps whatever
		// time it had left.
		if (toast.activeSelf)
		{
			toastTime -= Time.deltaTime;
			if (toastTime <= 0) toast.SetActive(false);
		}
		deepRuleText.text = Balance.DeepRuleDesc(battle.ActiveRule);
		powerText.text = Balance.Format(player.Power);
		goldText.text = Balance.Format(player.Gold);
		// Position within the current region, counted from 1. If StagesPerRegion were 10, stage 23
		// would show as 3.
		int inMap = (player.Stage - 1) % Balance.StagesPerRegion + 1;
		// Tower, raid and dungeon names win in that order. Otherwise the chapter number is ThemeOf
		// + 1, prefixed when the stage is deep.
		mapText.text = battle.InTower ? "무한의 탑 " + battle.TowerFloor + "층"
			: battle.InRaid ? "폭풍 성 토벌"
			: battle.InDungeon ? Balance.Dungeons[battle.DungeonKind].Name
			: (Balance.IsDeep(player.Stage) ? "심화 " : "") + (Balance.ThemeOf(player.Stage) + 1) + ". "
			+ ChapterName(Balance.ThemeOf(player.Stage)) + " " + inMap;
		// The name shown beside the challenge button and in the challenge bar: the raid boss, the
		// dungeon dummy, or the stage's challenge monster grade.
		string killText = battle.InRaid ? "폭풍의 여왕"
			: battle.InDungeon ? "허수아비"
			: Balance.GradeOf(Balance.ChallengeGrade(player.Stage)).Name;
		// The stage bar has one mode per activity, checked in the order tower, raid, dungeon,
		// challenge, normal. Only the first true flag's mode is shown.
		if (battle.InTower)
		{
			stageBarText.text = "남은 몬스터 " + battle.Monsters.Count + "  남은 시간 " + Mathf.CeilToInt((float)battle.TowerTime) + "초";
			UiKit.SetRatio(stageFill, battle.TowerTime / Balance.TowerTime);
		}
		else if (battle.InRaid)
		{
			stageBarText.text = "폭풍의 여왕 " + battle.RaidLevel + "단계  남은 시간 "
				+ Mathf.CeilToInt((float)battle.RaidTime) + "초";
			UiKit.SetRatio(stageFill, battle.RaidHpRatio);
		}
		else if (battle.InDungeon)
		{
			stageBarText.text = Balance.Dungeons[battle.DungeonKind].Name
				+ "  남은 시간 " + Mathf.CeilToInt((float)battle.DungeonTime) + "초";
			UiKit.SetRatio(stageFill, battle.DungeonTime / Balance.DungeonTime);
		}
		else if (battle.InChallenge)
		{
			stageBarText.text = killText + "  남은 시간 " + Mathf.CeilToInt((float)battle.ChallengeTime) + "초";
			UiKit.SetRatio(stageFill, battle.MonsterHp / battle.MonsterMaxHp);
		}
		else
		{
			// Normal hunting shows kills against a fixed 20. At 15 kills the bar is 0.75 full.
			stageBarText.text = "처치 " + player.StageKills + "/20";
			UiKit.SetRatio(stageFill, player.StageKills / 20.0);
		}
		nextStageText.text = killText;
		// Challenging is allowed only when the stage is ready, the player is alive, and no
		// challenge, dungeon or raid is running.
		challenge.interactable = player.StageReady && !battle.PlayerDead && !battle.InChallenge && !battle.InDungeon && !battle.InRaid;
		UpdateDaily();
		UpdateBuffs();
		UpdateJob();
		UpdatePotential();
		UpdateAbility();
		UpdateShop();
		noticeDot.enabled = player.HasNewNotice;
		levelText.text = "Lv." + player.Level;
		UiKit.SetRatio(hpFill, battle.Hp / player.MaxHp);
		UiKit.SetRatio(mpFill, battle.Mp / player.MaxMp);
		hpText.text = battle.Hp.ToString("0") + "/" + player.MaxHp.ToString("0");
		mpText.text = battle.Mp.ToString("0") + "/" + player.MaxMp.ToString("0");
		UiKit.SetRatio(expFill, player.ExpRatio);
		expText.text = "EXP " + (player.ExpRatio * 100).ToString("0.000") + "%";
		autoText.text = battle.AutoSkill ? "Full\nAuto" : "수동";
		autoText.color = battle.AutoSkill ? Lime : Color.white;
		for (int i = 0; i < Balance.SkillSlots; i++)
		{
			SkillDef s = player.SkillAt(i);
			bool locked = !battle.SkillUnlocked(i);
			double cd = battle.SkillCooldowns[i];
			// The shade covers a slot that is locked, cooling down, or costs more MP than
			// battle.Mp.
			skillShades[i].enabled = locked || cd > 0 || battle.Mp < s.MpCost;
			// A locked regular skill shows its unlock level and a locked job skill shows the job
			// label. A cooling skill shows seconds rounded up, so 0.2 s shows 1.
			skillTimers[i].text = locked ? (i < Balance.Skills.Length ? "Lv." + s.UnlockLevel : "전직")
				: cd > 0 ? Mathf.CeilToInt((float)cd).ToString() : "";
		}
		// Nothing below runs while no tab is open.
		if (openTab < 0) return;
		if (openTab == 3) UpdateWeaponPanel();
		if (openTab == 4) UpdateCompanionPanel();
		// Refreshes the character-window slots and, on tab 1, the gear list. The stat texts below
		// are rewritten whenever any tab is open, including tabs 2 to 4 where they are hidden.
		UpdateGear();
		windowPower.text = player.Power.ToString("N0");
		windowAtk.text = player.Attack.ToString("N0");
		windowDef.text = player.Defense.ToString("N1");
		windowHp.text = player.MaxHp.ToString("N0");
		windowMp.text = player.MaxMp.ToString("N0");
		windowCrit.text = (Combat.CritRate(player.Total) * 100).ToString("0.#") + "%";
		// Crit damage is shown as 1 plus the bonus, so a 0.5 bonus reads 150%.
		windowCritDmg.text = ((1 + Combat.CritDamage(player.Total)) * 100).ToString("0.#") + "%";
		windowAccuracy.text = Combat.Accuracy(player.Total).ToString("N0");
		windowPenetration.text = (Combat.Penetration(player.Total) * 100).ToString("0.#") + "%";
		windowSkill.text = "+" + (player.Total.SkillPct * 100).ToString("0.#") + "%";
		windowRegen.text = "초당 " + (player.Total.HpRegen * 100).ToString("0.##") + "%";
		windowCooldown.text = (Combat.CooldownReduction(player.Total) * 100).ToString("0.#") + "%";
		atkValue.text = Balance.Format(player.Attack) + "  <size=24>Lv." + player.AttackTrain + "</size>";
		defValue.text = Balance.Format(player.Defense) + "  <size=24>Lv." + player.DefenseTrain + "</size>";
		atkCost.text = Balance.Format(player.AttackTrainCost) + " G";
		defCost.text = Balance.Format(player.DefenseTrainCost) + " G";
		atkBtn.interactable = player.Gold >= player.AttackTrainCost;
		defBtn.interactable = player.Gold >= player.DefenseTrainCost;
		pointsLeft.text = "뽀송 포인트  " + Balance.Format(player.Points);
		autoPointText.text = player.AutoPoints ? "자동 배분 켜짐" : "자동 배분 꺼짐";
		var tp = player.Total;
		// These indexes match the row order in BuildStatWindow's names array. Attack speed is
		// shown as 1 plus the bonus, so 0.25 reads 125%.
		pointValues[0].text = "+" + (tp.AttackPct * 100).ToString("0.#") + "%";
		pointValues[1].text = (Combat.CritRate(tp) * 100).ToString("0.#") + "%";
		pointValues[2].text = ((1 + Combat.CritDamage(tp)) * 100).ToString("0.#") + "%";
		pointValues[3].text = ((1 + tp.AttackSpeed) * 100).ToString("0.#") + "%";
		pointValues[4].text = Combat.Accuracy(tp).ToString("N0");
		pointValues[5].text = (Combat.Penetration(tp) * 100).ToString("0.#") + "%";
		pointValues[6].text = "+" + (tp.SkillPct * 100).ToString("0.#") + "%";
		pointValues[7].text = "초당 " + (tp.HpRegen * 100).ToString("0.##") + "%";
		pointValues[8].text = (Combat.CooldownReduction(tp) * 100).ToString("0.#") + "%";
		pointValues[9].text = player.MaxMp.ToString("N0");
		for (int i = 0; i < pointButtons.Count; i++)
		{
			// Each point's cost comes from its stat's current point level. The button stays
			// disabled until Points cover it.
			double cost = Balance.PointCost(player.PointLevel((PointStat)i));
			pointCosts[i].text = "+1  (" + cost.ToString("0") + ")";
			pointButtons[i].interactable = player.Points >= cost;
		}
		for (int i = 0; i < skillRows.Count; i++)
		{
			SkillDef s = player.SkillAt(i);
			// An unlocked skill lists damage, targets, MP and cooldown. A locked regular skill
			// names its unlock level, and a locked job skill the job condition.
			string state = battle.SkillUnlocked(i)
				? "피해 " + (player.SkillMultiplier(i) * 100).ToString("0") + "% · 최대 " + s.Targets + "마리 · MP " + s.MpCost.ToString("0") + " · 재사용 " + battle.CooldownOf(i).ToString("0.#") + "초"
				: i < Balance.Skills.Length ? "Lv." + s.UnlockLevel + "에 열립니다" : "스테이지 61에 전직하면 열립니다";
			skillRows[i].text = s.Name + "\n<size=22>" + s.Desc + "</size>\n<size=22>" + state + "</size>";
		}
	}

	/// <summary>
	/// Maps a chapter index to its display name, used in the map title.
	/// </summary>
	static string ChapterName(int chapter)
	{
		string[] names = {
			"민들레 언덕", "빨랫줄 숲", "거품 동굴", "얼룩 늪", "폭풍 성", "빨래 건조장 옥상", "다림질 공장", "구름 왕궁"
		};
		// Indexes past the eight names share one fallback name, so chapter 9 and above all show
		// it.
		return chapter < names.Length ? names[chapter] : "끝없는 빨랫길";
	}

	// ----- 버프
	static readonly string[] BuffIcons = { "Sprites/icon/s0", "Sprites/icon/s5", "Sprites/icon/u0" };

	/// <summary>
	/// Builds the buff launcher in the top bar, the burst gauge under the gold box, one chip per
	/// buff, and the buff dialog. BuffIcons is indexed by buff, so it needs one entry per buff.
	/// </summary>
	void BuildBuffs()
	{
		buffButton = ui.Button(root, new Color(0, 0, 0, 0.001f), new Color(0, 0, 0, 0.001f), 8,
			() => buffDialog.SetActive(true));
		UiKit.Pin(buffButton.transform, 1, 1, 76, 76, -380, -18);
		UiKit.Fill(ui.Icon(buffButton.transform, "Sprites/icon/u5").rectTransform, 6, 6, 6, 6);
		buffDot = ui.Box("Dot", buffButton.transform, new Color32(240, 80, 70, 255), 10);
		UiKit.Pin(buffDot.rectTransform, 1, 1, 20, 20);
		// Added after the three top icons, so TopIconScreenPos(3) is this button.
		topIcons.Add(buffButton);
		// The burst bar sits under the gold box. UpdateBuffs switches it between gauge and
		// countdown.
		var burst = UiKit.Pin(ui.Rect("Burst", root), 0, 1, 270, 26, 146, -128);
		burstFill = ui.Bar(burst, new Color(0, 0, 0, 0.65f), new Color32(255, 225, 110, 255), new Color32(250, 150, 40, 255),
			13, out burstText, 20);
		// Chips sit in a row 134 units apart at y -164. UpdateBuffs shows only the chips of active
		// buffs.
		for (int i = 0; i < Balance.Buffs.Length; i++)
		{
			var chip = ui.Box("Buff" + i, root, Glass, 16);
			UiKit.Pin(chip.rectTransform, 0, 1, 128, 40, 24 + i * 134, -164);
			UiKit.Pin(ui.Icon(chip.transform, BuffIcons[i]).rectTransform, 0, 0.5f, 30, 30, 6, 0);
			buffChipText.Add(ui.Label(UiKit.Fill(ui.Rect("T", chip.transform), 40, 0, 6, 0), "", 24, Color.white, TextAnchor.MiddleLeft, false));
			buffChips.Add(chip.gameObject);
		}
		// 버프 창
		var frame = DialogFrame("BuffDialog", "햇살 버프", 980, 640, out buffDialog);
		for (int i = 0; i < Balance.Buffs.Length; i++)
		{
			var kind = (Buff)i;
			var row = ui.Box(Balance.Buffs[i].Name, frame, new Color32(232, 234, 240, 255), 14);
			UiKit.Pin(row.rectTransform, 0.5f, 1, 930, 136, 0, -100 - i * 148);
			UiKit.Pin(ui.Icon(row.transform, BuffIcons[i]).rectTransform, 0, 0.5f, 88, 88, 22, 0);
			buffInfo.Add(ui.Label(UiKit.Fill(ui.Rect("T", row.transform), 130, 8, 250, 8), "", 26, Ink, TextAnchor.MiddleLeft, false));
			// A toast with the buff's name and effect appears only when UseBuff reports success.
			var use = ui.Button(row.transform, new Color32(255, 180, 80, 255), new Color32(235, 110, 30, 255), 12, () =>
			{
				if (player.UseBuff(kind)) ShowToast(Balance.Buffs[(int)kind].Name + "! " + Balance.Buffs[(int)kind].Effect);
			});
			UiKit.Pin(use.transform, 1, 0.5f, 220, 92, -16, 0);
			buffUseText.Add(ui.Label(use.transform, "", 28, Color.white));
			buffUse.Add(use);
		}
		// The note's height reuses MissionRowStep, so it is 90 units tall.
		ui.Label(UiKit.Pin(ui.Rect("Note", frame), 0.5f, 0, 900, MissionRowStep, 0, 16),
			"광고 없이 버프마다 하루 3번 무료로 켤 수 있어요. 한 번에 30분씩, 최대 2시간까지 쌓이고 게임을 켜 둔 동안에만 줄어들어요.",
			24, new Color32(100, 104, 115, 255),
			TextAnchor.MiddleCenter, false).horizontalOverflow = HorizontalWrapMode.Wrap;
	}

	/// <summary>
	/// Formats seconds, rounded up, as h:mm:ss from one hour up, else m:ss. 3725.2 s becomes 3726,
	/// shown as 1:02:06, and 59.5 s becomes 60, shown as 1:00.
	/// </summary>
	static string Clock(double seconds)
	{
		int s = Mathf.CeilToInt((float)seconds);
		return s >= 3600 ? s / 3600 + ":" + (s / 60 % 60).ToString("00") + ":" + (s % 60).ToString("00")
			: s / 60 + ":" + (s % 60).ToString("00");
	}

	/// <summary>
	/// Updates buff chips, the buff dot and the burst bar every frame, and fills the buff dialog
	/// only while it is open.
	/// </summary>
	void UpdateBuffs()
	{
		bool anyFree = false;
		for (int i = 0; i < Balance.Buffs.Length; i++)
		{
			var kind = (Buff)i;
			bool on = player.BuffOn(kind);
			buffChips[i].SetActive(on);
			if (on) buffChipText[i].text = Clock(player.BuffTime[i]);
			// The dot lights when some inactive buff still has uses left today.
			if (!on && player.BuffLeft(kind) > 0) anyFree = true;
		}
		buffDot.enabled = anyFree;
		// During a burst the bar counts down BurstTime against BurstSeconds. Otherwise it fills
		// with the gauge against 60, so 45 points fill three quarters.
		if (battle.Bursting)
		{
			burstText.text = "버스트 타임 " + Mathf.CeilToInt((float)battle.BurstTime) + "초";
			UiKit.SetRatio(burstFill, battle.BurstTime / Balance.BurstSeconds);
		}
		else
		{
			burstText.text = "버스트 " + battle.BurstGauge + "/60";
			UiKit.SetRatio(burstFill, battle.BurstGauge / 60.0);
		}
		if (!buffDialog.activeSelf) return;
		for (int i = 0; i < Balance.Buffs.Length; i++)
		{
			var kind = (Buff)i;
			var b = Balance.Buffs[i];
			buffInfo[i].text = b.Name + "  ·  " + b.Effect + "\n" +
				"남은 시간 " + (player.BuffOn(kind) ? Clock(player.BuffTime[i]) : "꺼짐") +
				"  ·  오늘 " + player.BuffLeft(kind) + "/3번 남음";
			buffUse[i].interactable = player.CanUseBuff(kind);
			// The use label reports that no uses remain, that the time is at BuffCapSeconds, or
			// offers to add time, checked in that order.
			buffUseText[i].text = player.BuffLeft(kind) <= 0 ? "내일 다시"
				: player.BuffTime[i] >= Balance.BuffCapSeconds ? "가득 참"
				: "켜기 +30분";
		}
	}

	/// <summary>
	/// Screen positions and toggles for the buff button, use buttons and dialog, matching the
	/// helpers above.
	/// </summary>
	public Vector2 BuffButtonScreenPos { get { return Center(buffButton.transform); } }
	public Vector2 BuffUseScreenPos(int i) { return Center(buffUse[i].transform); }
	public bool BuffOpen { get { return buffDialog.activeSelf; } }
	public void CloseBuffForTest() { buffDialog.SetActive(false); }
}
}

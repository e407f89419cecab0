/*
 * Draws the battle scene for an AutoBattle and animates it; all combat outcomes come from the
 * engine. Init builds every renderer, loads art from Resources and subscribes to the engine's
 * events. The event handlers only set timers, targets and colors, or spawn sparks and floating
 * text. Update then advances those timers by the frame time each frame and redraws the hero,
 * companion, monster slots, camera shake, bolts, burst rings, particles and text. Init must run
 * before the first Update, because Update reads battle and cam unguarded.
 */
using System.Collections.Generic;
using Landavel.Core;
using UnityEngine;

namespace Landavel.Game
{
    /// <summary>
    /// 전투 장면을 그리고, 전투 엔진의 이벤트에 반응하는 연출 계층.
    ///
    /// 판정은 엔진이 하고, 여기서는 "보여주기만" 한다.
    /// </summary>
    public class BattleStage : MonoBehaviour
    {
        private const float HeroHeight = 1.3f;
        private const float MonsterHeight = 1.15f;
        /// <summary>
        /// Upper limit on the y of any point returned by TopOf, so text above tall monsters stays
        /// inside the 3-unit-high half view.
        /// </summary>
        private const float MaxTextY = 1.3f;
        /// <summary>
        /// Cap on pooled spark renderers; once reached, Sparks overwrites a random live particle
        /// instead of creating another.
        /// </summary>
        private const int MaxParticles = 220;

        private Sprite squareSprite;

        private AutoBattle battle;
        private Camera cam;
        private Font font;
        /// <summary>
        /// Replaced with battle.MoveDuration on every HeroMoved event; UpdateHero divides by it
        /// while moveTimer is positive.
        /// </summary>
        private float moveTime = 0.3f;

        // 숫자 전용 폰트(Resources/Fonts 에 따로 둔다).
        private const string DamageFontPath = "Fonts/PressStart2P-Regular";
        /// <summary>
        /// Damage strings longer than this shrink in proportion: an 8-character string is drawn at
        /// 6/8 = 0.75 of its size.
        /// </summary>
        private const int MaxDamageDigits = 6;

        /// <summary>
        /// One sprite per Balance.Companions entry, indexed by Player.MainCompanion in
        /// UpdateCompanion.
        /// </summary>
        private readonly Sprite[] companionArt = new Sprite[Balance.Companions.Length];
        /// <summary>
        /// Pool of bolts; an entry with Time &lt;= 0 is free for FireBolt to reuse.
        /// </summary>
        private readonly List<Bolt> bolts = new List<Bolt>();

        private SpriteRenderer ground;
        private SpriteRenderer hero;
        private SpriteRenderer companion;
        private Vector2 companionPos;
        private float companionAnim;
        /// <summary>
        /// Indexed [art chapter, monster kind 0-3, hop frame 0-1]; the hop frame comes from Hop.
        /// </summary>
        private readonly Sprite[,,] monsterFrames = new Sprite[ArtChapters, 4, 2];
        /// <summary>
        /// Indexed [art chapter, variant 0-2]; each platform's variant comes from PlatformArt.
        /// </summary>
        private readonly Sprite[,] platformArt = new Sprite[ArtChapters, 3];
        private Font damageFont;
        private readonly Sprite[] backgrounds = new Sprite[ArtChapters];
        /// <summary>
        /// Bottom strips cut from each chapter background, built lazily on first use in
        /// DrawBackground.
        /// </summary>
        private readonly Sprite[] groundSprites = new Sprite[ArtChapters];
        /// <summary>
        /// One renderer per Field.Platforms entry, in the same order, so DrawPlatforms can pair
        /// them by index.
        /// </summary>
        private readonly List<SpriteRenderer> platformRenderers = new List<SpriteRenderer>();
        /// <summary>
        /// Three copies of the same background, laid side by side by DrawBackground.
        /// </summary>
        private SpriteRenderer bgA, bgB, bgC;
        private float damageFontScale = 0.72f;

        private const float BoltTime = 0.09f;
        private Sprite[] heroFrames;
        private Sprite[] skillSprites;
        private string heroArt;
        private Sprite boltSprite;
        private const float DeathTime = 0.32f;
        private Sprite slashSprite;
        private Sprite whiteSprite;
        private readonly List<Slot> slots = new List<Slot>();
        private readonly List<FloatingText> texts = new List<FloatingText>();
        private readonly List<Particle> particles = new List<Particle>();
        /// <summary>
        /// DrawSlot picks the index: QueenArt for queens, otherwise the chapter, shifted by one
        /// from QueenArt upward.
        /// </summary>
        private readonly Sprite[] bossArt = new Sprite[9]; // 5 = 여왕 몬스터
        /// <summary>
        /// Starts at -1 so the first Update sees a change and draws the background and platforms.
        /// </summary>
        private int chapter = -1;
        private Slot challengeSlot; // 도전 몬스터를 보여줄 자리

        private Vector2 heroPos;
        private Vector2 moveFrom, moveTo;
        private float moveTimer;
        private bool moveJump; // 높이가 다른 자리로 갈 때는 몸을 들어올려 곧장 직선으로 가지 않는다
        private bool facingLeft;
        private float attackAnim;
        private float hurtAnim;
        /// <summary>
        /// Camera shake amplitude in world units; handlers only raise it with Mathf.Max, and
        /// UpdateEffects lowers it by 1 per second.
        /// </summary>
        private float shake;
        /// <summary>
        /// lastAspect and lastInRaid cache the values of the last redraw, so Update can tell when
        /// to redraw the background.
        /// </summary>
        private float lastAspect;
        private bool lastInRaid;
        private const int QueenArt = 5;
        private const int ArtChapters = 8;
        /// <summary>
        /// A flash that starts with flashTime equal to FlashLife opens at alpha 0.38 and fades
        /// linearly to zero.
        /// </summary>
        private const float FlashLife = 0.22f;
        private SpriteRenderer burst;
        private SpriteRenderer burst2;
        private SpriteRenderer flash;
        private float burstTime;
        private float burstSize;
        private float flashTime;
        private Color burstColor;
        private Color flashColor;
        /// <summary>
        /// Starts at 1 so the division in UpdateBurst is defined before any skill burst has set it.
        /// </summary>
        private float burstLife = 1f;
        /// <summary>
        /// Countdown to the next trail spark pair while bursting.
        /// </summary>
        private float burstTrail;

        /// <summary>
        /// Per-chapter vertical offset of the background copies, also used as the height of the
        /// dark ground band.
        /// </summary>
        private static readonly float[] BackgroundLifts = { 1.05f, 1.3f, 1.05f, 1.05f, 1.05f, 1.05f, 1.05f, 1.05f };
        /// <summary>
        /// Per-chapter shift of platform sprites: a platform drawn 1 unit tall with inset 0.3 moves
        /// (0.3 - 0.5) × 1 = 0.2 below its base y.
        /// </summary>
        private static readonly float[] TopInset = { 0.3f, 0.08f, 0.2f, 0.12f, 0.08f, 0.22f, 0.12f, 0.1f };
        /// <summary>
        /// Art variant for each platform, matched by its position in Field.Platforms.
        /// </summary>
        private static readonly int[] PlatformArt = { 1, 1, 2 };
        /// <summary>
        /// Picked by skill index modulo 4, so skill 5 uses the second color.
        /// </summary>
        private static readonly Color[] SkillColors =
        {
            new Color(1f, 0.85f, 0.35f),
            new Color(0.4f, 0.8f, 1f),
            new Color(1f, 0.95f, 0.55f),
            new Color(1f, 0.45f, 0.3f),
        };

        /// <summary>
        /// The order matters: battle must be set before LoadArt, which reads battle.Player, and
        /// whiteSprite must exist before NewSlot hands it to the HP bars. The event subscriptions
        /// come last, and monsters already present are then attached so their slots are filled.
        /// </summary>
        public void Init(AutoBattle autoBattle)
        {
            battle = autoBattle;
            font = Resources.Load<Font>("Fonts/Pretendard-Bold");
            damageFont = Resources.Load<Font>(DamageFontPath);
            // Point filtering keeps the damage font's glyph texture from being smoothed when
            // scaled.
            damageFont.material.mainTexture.filterMode = FilterMode.Point;

            SetupCamera();
            LoadArt();

            bgA = NewSprite("BackgroundA", -10);
            bgB = NewSprite("BackgroundB", -10);
            bgC = NewSprite("BackgroundC", -10);
            bgA.flipX = false; bgB.flipX = true; bgC.flipX = true; // 대칭, 이음새 무늬 반복 방지

            ground = NewSprite("BackgroundGround", -9);
            // Only creates the renderers; their sprite, scale and position are set by
            // DrawPlatforms once a chapter is known.
            foreach ((double x, double y, double len) in Field.Platforms)
            {
                platformRenderers.Add(NewSprite("Platform", 0));
            }

            // Created before the slots, because NewSlot gives this sprite to every HP bar.
            whiteSprite = WhiteSprite();
            slashSprite = Resources.Load<Sprite>("Sprites/fx/f0");
            boltSprite = CircleSprite();
            // Square counterpart to boltSprite; Sparks picks one of the two at random for each
            // particle.
            squareSprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, Texture2D.whiteTexture.width, Texture2D.whiteTexture.height), new Vector2(0.5f, 0.5f), 100f);

            // Slot order follows Field.Spots, so Monster.Spot can index slots directly.
            foreach ((double x, double y) in Field.Spots)
            {
                slots.Add(NewSlot(new Vector2((float)x, (float)y)));
            }
            // Holds any monster whose Spot is negative; it stands on the floor at the challenge x.
            challengeSlot = NewSlot(new Vector2((float)Field.ChallengeX, (float)Field.FloorY));

            hero = NewSprite("Hero", 3);
            companion = NewSprite("Companion", 2);
            for (int i = 0; i < companionArt.Length; i++)
            {
                companionArt[i] = Resources.Load<Sprite>($"Sprites/comp/c{i}");
            }
            burst = NewSprite("Burst", 5);
            burst.sprite = RingSprite();
            burst.enabled = false;
            burst2 = NewSprite("Burst2", 5);
            burst2.sprite = burst.sprite;
            burst2.enabled = false;
            flash = NewSprite("Flash", 7);
            // A plain white quad; UpdateBurst stretches it over the whole view each frame it is
            // shown.
            flash.sprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, Texture2D.whiteTexture.width, Texture2D.whiteTexture.height), new Vector2(0.5f, 0.5f), 100f);
            flash.enabled = false;
            // All three start equal, so UpdateHero sees no movement until the first HeroMoved.
            heroPos = moveFrom = moveTo = new Vector2((float)battle.HeroX, (float)battle.HeroY);
            hero.transform.position = heroPos;

            // A value of 0.3 plays attack frames 4, 5 and 6 in UpdateHero, 0.1 s each.
            battle.PlayerAttacked += _ => attackAnim = 0.3f;
            battle.SkillCast += (i, _) =>
            {
                attackAnim = 0.3f;
                PlaySkillBurst(i);
            };
            battle.MonsterHit += OnMonsterHit;
            battle.CompanionAttacked += () => companionAnim = 0.25f;
            // Sets the hurt frame and a short shake, then shows the damage in red above the hero's
            // head.
            battle.MonsterAttacked += dmg =>
            {
                hurtAnim = 0.2f;
                shake = 0.05f;
                SpawnDamage(dmg, (Vector3)heroPos + new Vector3(0, HeroHeight, 0), new Color(1f, 0.42f, 0.42f), 0.2f);
            };
            battle.GimmickFired += (text, m) =>
            {
                // 플레이어 대상 기믹은 캐릭터 위, 몬스터 대상은 몬스터 위에 띄운다.
                bool onHero = text == "끈적!" || text == "물렸다!" || text == "축축!" || text == "묶기!";
                Vector3 at = onHero ? (Vector3)heroPos + new Vector3(0, HeroHeight + 0.25f, 0) : TopOf(SlotOf(m), 0.3f);
                Spawn(text, at, new Color(1f, 0.55f, 0.15f), 0.28f);
                shake = Mathf.Max(shake, 0.06f);
            };
            // New monsters take over the slot given by their Spot.
            battle.MonsterSpawned += Attach;
            battle.MonsterRemoved += OnMonsterRemoved;
            // Starts a move from the hero's current drawn position, not the old engine position,
            // so a move that starts mid-move continues smoothly.
            battle.HeroMoved += () =>
            {
                moveFrom = heroPos;
                moveTo = new Vector2((float)battle.HeroX, (float)battle.HeroY);
                // Any height difference turns the move into an arc; UpdateHero then shows the jump
                // frame.
                moveJump = !Mathf.Approximately(moveFrom.y, moveTo.y);
                moveTime = (float)battle.MoveDuration;
                moveTimer = moveTime;
            };
            battle.BurstStarted += () =>
            {
                Spawn("버스트 타임!", (Vector3)heroPos + new Vector3(0, HeroHeight + 0.55f, 0), new Color(1f, 0.78f, 0.25f), 0.42f);
                Sparks(heroPos + new Vector2(0, HeroHeight * 0.5f), new Color(1f, 0.82f, 0.3f), 40, 6f, 0.14f, 0.8f, -2f);
                shake = Mathf.Max(shake, 0.1f);
            };
            battle.LeveledUp += lv =>
            {
                Spawn($"레벨 업! Lv.{lv}", (Vector3)heroPos + new Vector3(0, HeroHeight + 0.45f, 0), new Color(1f, 0.89f, 0.48f), 0.3f);
                Sparks(heroPos + new Vector2(0, HeroHeight * 0.5f), new Color(1f, 0.89f, 0.48f), 26, 4.5f, 0.12f, 0.7f, -3f);
            };

            // 이미 존재하는 몬스터도 붙인다.
            foreach (Monster m in battle.Monsters) Attach(m);
        }

        // ---- 자리와 몬스터 ----------------------------------------------------------------

        private Slot NewSlot(Vector2 pos)
        {
            // Every renderer starts hidden; DrawSlot shows them once a monster is attached or
            // dying. The random Phase of 0-6 radians keeps slots from hopping in step.
            Slot s = new Slot
            {
                Pos = pos,
                Sprite = NewSprite("Monster", 1),
                Fx = NewSprite("Fx", 5),
                HpBack = NewSprite("HpBack", 7),
                HpFill = NewSprite("HpFill", 8),
                Phase = Random.value * 6f,
            };
            // whiteSprite has its pivot at the left middle, so scaling only x grows the bar
            // rightward from its position, and the HP fill shrinks toward the left.
            s.HpBack.sprite = s.HpFill.sprite = whiteSprite;
            // 빨간 바탕 위에 얇은 검정 테두리 — 화려한 배경에서 체력바가 묻히지 않게.
            s.HpBack.color = Color.black;
            s.HpFill.color = new Color(0.92f, 0.3f, 0.35f);
            s.Sprite.enabled = s.Fx.enabled = s.HpBack.enabled = s.HpFill.enabled = false;
            return s;
        }

        /// <summary>
        /// A non-negative Spot indexes slots; any negative Spot maps to challengeSlot.
        /// </summary>
        private Slot SlotOf(Monster m)
        {
            if (m.Spot >= 0) return slots[m.Spot];
            return challengeSlot;
        }

        /// <summary>
        /// Overwrites whatever the slot held. LastKind, LastGrade and Queen are copies, so DrawSlot
        /// can still draw the death fade after Monster has been cleared.
        /// </summary>
        private void Attach(Monster m)
        {
            Slot s = SlotOf(m);
            s.Monster = m;
            s.LastKind = m.Kind;
            s.LastGrade = m.Grade;
            s.Queen = m.Raid;
            s.Death = 0f;
            // Worked heights: a raid regional boss is 3.2, a guardian 1.15 × 1.3 = 1.495, and a
            // small normal monster 1.15 × 0.65 ≈ 0.75.
            s.Height = m.Grade switch
            {
                MonsterGrade.RegionBoss => m.Raid ? 3.2f : 2.6f, // 여왕은 더 크다
                MonsterGrade.MidBoss => 1.9f,
                MonsterGrade.Elite => 1.5f,
                MonsterGrade.Guardian => MonsterHeight * 1.3f,
                _ => MonsterHeight,
            };
            if (m.Small) s.Height *= 0.65f;
            s.Tint = m.Grade == MonsterGrade.Guardian ? new Color(1f, 0.72f, 0.72f)
                   : m.Grade == MonsterGrade.MidBoss ? new Color(1f, 0.85f, 0.45f)
                   : Color.white;
        }

        /// <summary>
        /// skill: 0~N-1 스킬, -1 일반 공격, -2 회복.
        /// 여기서는 엔진이 채워 준 판정(HitResult)을 보여주기만 한다.
        /// </summary>
        private void OnMonsterHit(Monster m, HitResult hit, int skill)
        {
            Slot s = SlotOf(m);
            // Hit and HitLife get the same value, so DrawSlot's ratio Hit / HitLife starts at 1
            // and falls to 0: over 0.12 s for a basic attack or heal, 0.18 s for a skill.
            s.Hit = s.HitLife = skill < 0 ? 0.12f : 0.18f;
            if (!hit.Miss)
            {
                Vector2 at = s.Pos + new Vector2(0, s.Height * 0.5f); // 몸통 높이
                // Skills take their palette color; -2 is green and any other negative value is
                // orange.
                Color tone = skill >= 0 ? SkillColors[skill % SkillColors.Length]
                    : skill == -2 ? new Color(0.55f, 0.95f, 0.65f)
                    : new Color(1f, 0.75f, 0.3f);
                // Spark count: a basic hit gives 5, a skill 9, and a crit adds 7, so a critical
                // skill hit sends 16 faster, larger sparks.
                Sparks(at, hit.Crit ? new Color(1f, 0.92f, 0.4f) : tone,
                    (skill >= 0 ? 9 : 5) + (hit.Crit ? 7 : 0), hit.Crit ? 5.5f : 3.8f,
                    hit.Crit ? 0.15f : 0.11f, 0.32f, 6f);
                if (hit.Crit) shake = Mathf.Max(shake, 0.05f);
            }

            // A basic attack by any hero whose art name does not start with "warrior" fires a bolt
            // and shows its number, then returns before the slash effect is set.
            if (skill == -1 && !heroArt.StartsWith("warrior"))
            {
                FireBolt(s);
                SpawnHit(hit, TopOf(s, 0.15f) + new Vector3(Random.Range(-0.25f, 0.25f), 0, 0), new Color(1f, 0.62f, 0.2f), 0.24f);
                return;
            }
            // The heal case shows only a number, placed lower than the others, with no slash or
            // skill sprite.
            if (skill == -2) // 회복
            {
                SpawnHit(hit, TopOf(s, -0.1f) + new Vector3(Random.Range(-0.3f, 0.3f), 0, 0), new Color(0.55f, 0.95f, 0.65f), 0.2f);
                return;
            }

            // Negative skill values take the slash sprite, skill indices take skillSprites, which
            // holds four entries.
            s.Fx.sprite = skill < 0 ? slashSprite : skillSprites[skill];
            s.FxTime = s.FxLife = skill < 0 ? 0.18f : 0.4f;
            // The effect is at least 1.2 units tall for basics or 1.9 for skills, or 80% of the
            // body if taller: a raid queen at 3.2 gives 2.56.
            s.FxHeight = Mathf.Max(skill < 0 ? 1.2f : 1.9f, s.Height * 0.8f);
            Vector3 popAt = TopOf(s, skill < 0 ? 0.15f : 0.5f) + new Vector3(Random.Range(-0.25f, 0.25f), 0, 0);
            if (skill < 0)
                SpawnHit(hit, popAt, new Color(1f, 0.62f, 0.2f), 0.24f);
            else
                SpawnHit(hit, popAt, new Color(1f, 0.25f, 0.6f), 0.38f);
        }

        // ---- 스킬 버스트 -------------------------------------------------------------------

        private void PlaySkillBurst(int i)
        {
            // Range sets the strength, Range / 8 clamped to 0-1. Range 4 gives 0.5: shake 0.18, a
            // ring 8 units wide, a flash of 0.22 × 0.5 = 0.11 s and 22 sparks at speed 6.
            // Strengths below 0.35 still get a flash of 0.35 × FlashLife.
            SkillDef def = battle.Player.SkillAt(i);
            Color c = SkillColors[i % SkillColors.Length];
            float strength = Mathf.Clamp01((float)def.Range / 8f);
            shake = Mathf.Lerp(0.1f, 0.26f, strength);
            burstLife = burstTime = 0.4f;
            burstSize = Mathf.Lerp(4f, 12f, strength);
            burstColor = c;
            flashTime = FlashLife * Mathf.Max(0.35f, strength);
            flashColor = c;
            Sparks(heroPos + new Vector2(0, HeroHeight * 0.5f), c,
                Mathf.RoundToInt(Mathf.Lerp(14f, 30f, strength)),
                Mathf.Lerp(4f, 8f, strength), 0.13f, 0.45f, 0f);
            // The skill name appears below the hero's feet, apart from the damage numbers above.
            Spawn(def.Name, (Vector3)heroPos + new Vector3(0, -0.35f, 0), c, 0.26f);
        }

        /// <summary>스킬 버스트 링이 재생 중인가.</summary>
        public bool SkillBurstShowing => burstTime > 0f;
        /// <summary>
        /// Bolts count down from 0.09 s, so this is true once some bolt has flown at least 0.027 s
        /// and has not yet landed.
        /// </summary>
        public bool BoltFlying
        {
            get
            {
                foreach (var b in bolts)
                    if (b.Time > 0f && b.Time < 0.063f) return true;
                return false;
            }
        }

        /// <summary>
        /// t runs 0→1 as burstTime counts down. The second ring maps t through (t - 0.18) / 0.82,
        /// so it appears when the first is 18% done, ends with it, and stays at 65% of its size.
        /// </summary>
        private void UpdateBurst(float dt)
        {
            burstTime = Mathf.Max(0, burstTime - dt);
            float t = 1f - burstTime / burstLife;
            DrawRing(burst, t, 1f);
            DrawRing(burst2, (t - 0.18f) / 0.82f, 0.65f); // 늦게 나가는 2차링

            flashTime = Mathf.Max(0, flashTime - dt);
            flash.enabled = flashTime > 0f;
            if (flash.enabled)
            {
                // 카메라에 붙어 있으므로 오프셋만큼 따라가게 한다.
                flash.transform.position = new Vector3(cam.transform.position.x, cam.transform.position.y, 0);
                // s scales the sprite to the view's height (2 × orthographicSize); the width also
                // takes the aspect, and both get a 1.2 margin so the quad covers the whole view.
                float s = cam.orthographicSize * 2f / flash.sprite.bounds.size.y;
                flash.transform.localScale = new Vector3(s * cam.aspect * 1.2f, s * 1.2f, 1f);
                // Alpha is 0.38 × flashTime / FlashLife, so a flash that starts at 0.35 ×
                // FlashLife opens near 0.13 alpha.
                flash.color = new Color(flashColor.r, flashColor.g, flashColor.b, 0.38f * flashTime / FlashLife);
            }
        }

        /// <summary>
        /// The ring is hidden when no burst is running or t is outside (0, 1). Ease-out cubic: t =
        /// 0.5 gives 0.875, so the ring grows fast at first, from 15% to 100% of burstSize × scale,
        /// while alpha falls from 0.85 to 0.
        /// </summary>
        private void DrawRing(SpriteRenderer ring, float t, float scale)
        {
            ring.enabled = burstTime > 0f && t > 0f && t < 1f;
            if (!ring.enabled) return;
            float ease = 1f - (1f - t) * (1f - t) * (1f - t); // ease-out cubic
            float size = burstSize * scale * (0.15f + 0.85f * ease) / ring.sprite.bounds.size.x;
            ring.transform.position = (Vector3)heroPos + new Vector3(0, HeroHeight * 0.5f, 0);
            ring.transform.localScale = new Vector3(size, size, 1f);
            ring.color = new Color(burstColor.r, burstColor.g, burstColor.b, 0.85f * (1f - t));
        }

        /// <summary>
        /// Each particle comes from the pool: the first dead one, else a new one while under
        /// MaxParticles, else a random live one, restarted. A positive gravity adds an upward kick
        /// of 0.35 × speed so sparks arc up and fall; a negative one makes them drift upward.
        /// </summary>
        private void Sparks(Vector2 at, Color color, int count, float speed, float size, float life, float gravity)
        {
            for (int n = 0; n < count; n++)
            {
                Particle p = particles.Find(x => x.Life <= 0);
                if (p == null)
                {
                    if (particles.Count >= MaxParticles) p = particles[Random.Range(0, particles.Count)];
                    else { p = new Particle { Sprite = NewSprite("Spark", 6) }; particles.Add(p); }
                }
                float angle = Random.value * Mathf.PI * 2f;
                float v = speed * Random.Range(0.45f, 1f);
                p.Pos = at;
                p.Vel = new Vector2(Mathf.Cos(angle) * v, Mathf.Sin(angle) * v + (gravity > 0 ? speed * 0.35f : 0f));
                p.MaxLife = p.Life = life * Random.Range(0.7f, 1.2f);
                p.Size = size * Random.Range(0.6f, 1.3f);
                p.Gravity = gravity;
                p.Color = color;
                // Half the sparks are squares and half soft dots.
                p.Sprite.sprite = Random.value < 0.5f ? squareSprite : boltSprite;
                p.Sprite.enabled = true;
            }
        }

        /// <summary>
        /// Drag multiplies velocity by 1 - min(1, 3dt), about 0.95 per frame at 60 fps. As t = Life
        /// / MaxLife falls, size shrinks to 40%, color moves from white (t above 0.75) to the base
        /// color, and alpha stays full until half life, then fades.
        /// </summary>
        private void UpdateParticles(float dt)
        {
            foreach (Particle p in particles)
            {
                if (p.Life <= 0) continue;
                p.Life -= dt;
                // Life <= 0 is the pool's free mark; the renderer is hidden here and not
                // destroyed.
                if (p.Life <= 0) { p.Sprite.enabled = false; continue; }
                p.Vel.y -= p.Gravity * dt;
                p.Vel *= 1f - Mathf.Min(1f, dt * 3f);
                p.Pos += p.Vel * dt;
                float t = p.Life / p.MaxLife;
                Vector3 sz = p.Sprite.sprite.bounds.size;
                float s = p.Size * (0.4f + 0.6f * t) / sz.x;
                p.Sprite.transform.position = p.Pos;
                p.Sprite.transform.localScale = new Vector3(s, s, 1f);
                p.Sprite.transform.rotation = Quaternion.Euler(0, 0, p.Life * 720f);
                Color c = Color.Lerp(p.Color, Color.white, Mathf.Clamp01((t - 0.75f) * 4f));
                c.a = Mathf.Clamp01(t * 2f);
                p.Sprite.color = c;
            }
        }

        // ---- 발사체 ------------------------------------------------------------------------

        private void FireBolt(Slot target)
        {
            Bolt bolt = bolts.Find(b => b.Time <= 0);
            if (bolt == null) { bolt = new Bolt { Sprite = NewSprite("Bolt", 6) }; bolts.Add(bolt); }
            bolt.From = heroPos + new Vector2(0, HeroHeight * 0.55f);
            bolt.To = target.Pos + new Vector2(0, target.Height * 0.5f);
            bolt.Time = BoltTime;
            Vector2 d = bolt.To - bolt.From;
            bool arrow = heroArt.StartsWith("archer");
            bolt.Sprite.enabled = true;
            bolt.Sprite.sprite = arrow ? whiteSprite : boltSprite; // 화살은 길쭉하게 늘인 흰 직사각형
            bolt.Sprite.color = arrow ? new Color(1f, 0.95f, 0.6f) : new Color(0.72f, 0.6f, 1f, 0.9f);
            bolt.Sprite.transform.rotation = arrow ? Quaternion.Euler(0, 0, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg) : Quaternion.identity;
            Vector3 sz = bolt.Sprite.sprite.bounds.size;
            bolt.Sprite.transform.localScale = arrow
                ? new Vector3(0.8f / sz.x, 0.08f / sz.y, 1f)
                : new Vector3(0.42f / sz.x, 0.42f / sz.y, 1f);
        }

        /// <summary>
        /// Lerp from To to From by Time / BoltTime: at full time the bolt is at From, and at zero
        /// it is at To, a straight 0.09 s flight. Each live frame leaves one slow spark behind as a
        /// tail.
        /// </summary>
        private void UpdateBolts(float dt)
        {
            foreach (Bolt bolt in bolts)
            {
                if (bolt.Time <= 0) continue;
                bolt.Time -= dt;
                bolt.Sprite.enabled = bolt.Time > 0;
                Vector2 e = Vector2.Lerp(bolt.To, bolt.From, Mathf.Clamp01(bolt.Time / BoltTime));
                bolt.Sprite.transform.position = e;
                if (bolt.Time > 0) Sparks(e, bolt.Sprite.color, 1, 0.4f, BoltTime, 0.16f, 0f); // 꼬리
            }
        }

        /// <summary>
        /// Alpha peaks at radius 0.86 of the half-width and falls to zero 0.14 either side. Inside,
        /// a faint fill grows with the radius: d = 0.5 gets 0.175 from the core and nothing from
        /// the ring.
        /// </summary>
        private static Sprite RingSprite()
        {
            Texture2D tex = new Texture2D(64, 64);
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float d = new Vector2(x - 32 + 0.5f, y - 32 + 0.5f).magnitude / 32f;
                    float ring = Mathf.Clamp01(1f - Mathf.Abs(d - 0.86f) / 0.14f);
                    float core = d < 0.86f ? d * 0.35f : 0f; // 중심이 비지 않게 은은히 채운다
                    tex.SetPixel(x, y, new Color(1, 1, 1, Mathf.Max(ring, core)));
                }
            }
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// Alpha is (1 - d) × 6, so the disc is opaque out to 5/6 of its radius, then fades to 0 at
        /// the edge.
        /// </summary>
        private static Sprite CircleSprite()
        {
            Texture2D tex = new Texture2D(24, 24);
            for (int y = 0; y < 24; y++)
            {
                for (int x = 0; x < 24; x++)
                {
                    float d = new Vector2(x - 12 + 0.5f, y - 12 + 0.5f).magnitude / 12f;
                    tex.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01((1f - d) * 6f)));
                }
            }
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, 24, 24), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// The slot is cleared only if it still holds this monster, since Attach may already have
        /// placed a newer one there. With zero or negative gold there is no fade, sparks or gold
        /// text, so the sprite vanishes on the next DrawSlot.
        /// </summary>
        private void OnMonsterRemoved(Monster m, double gold)
        {
            Slot s = SlotOf(m);
            if (s.Monster == m) s.Monster = null;
            if (gold <= 0) return; // 도주
            s.Death = DeathTime;
            Vector2 at = s.Pos + new Vector2(0, s.Height * 0.45f);
            // This relies on enum order: Guardian and stronger grades get double sparks and a
            // shake.
            int kind = s.LastGrade >= MonsterGrade.Guardian ? 2 : 1;
            // A white tint is replaced by a warm off-white so plain monsters still burst in color;
            // the second, gold wave falls faster with gravity 12.
            Sparks(at, s.Tint == Color.white ? new Color(1f, 0.95f, 0.85f) : s.Tint, 10 * kind, 4.5f * kind, 0.12f, 0.45f, 4f);
            Sparks(at, new Color(1f, 0.8f, 0.25f), 5 * kind, 3.5f, 0.11f, 0.6f, 12f);
            if (kind == 2) shake = Mathf.Max(shake, 0.12f);
            // The gold text sits slightly right of the slot and a little below the damage numbers.
            Spawn("+" + Balance.Format(gold) + " G", TopOf(s, -0.2f) + new Vector3(0.45f, 0, 0), new Color(1f, 0.76f, 0.29f), 0.2f);
        }

        // ---- 카메라 -----------------------------------------------------------------------

        private void SetupCamera()
        {
            cam = Camera.main;
            if (cam == null)
            {
                GameObject camGo = new GameObject("Main Camera") { tag = "MainCamera" };
                cam = camGo.AddComponent<Camera>();
            }
            cam.orthographic = true;
            cam.orthographicSize = 3f;
            cam.transform.position = new Vector3(0, 0, -10);
            cam.backgroundColor = new Color(0.09f, 0.1f, 0.18f);
            cam.clearFlags = CameraClearFlags.SolidColor;
        }

        // ---- 리소스 -----------------------------------------------------------------------

        private void LoadArt()
        {
            LoadHero();
            skillSprites = new[] { Resources.Load<Sprite>("Sprites/fx/f1"), Resources.Load<Sprite>("Sprites/fx/f5"), Resources.Load<Sprite>("Sprites/fx/f2"), Resources.Load<Sprite>("Sprites/fx/f3") };
            for (int i = 0; i < bossArt.Length; i++) bossArt[i] = Resources.Load<Sprite>($"Sprites/boss/b{i}");
            for (int ch = 0; ch < ArtChapters; ch++)
            {
                backgrounds[ch] = Resources.Load<Sprite>($"Sprites/bg/bg{ch + 1}");
                for (int v = 0; v < 3; v++)
                    platformArt[ch, v] = Resources.Load<Sprite>($"Sprites/plat/p{ch}_{v}");
                for (int k = 0; k < 4; k++)
                    for (int f = 0; f < 2; f++)
                        monsterFrames[ch, k, f] = Resources.Load<Sprite>($"Sprites/mon/c{ch}_{k}_{f}");
            }
        }

        /// <summary>
        /// Reloads the eight frames for the current HeroArt; UpdateHero uses 0 for standing, 1-2
        /// for walking, 3 for jumping, 4-6 for attacking and 7 for hurt or dead.
        /// </summary>
        private void LoadHero()
        {
            heroArt = battle.Player.HeroArt;
            heroFrames = new Sprite[8];
            for (int i = 0; i < 8; i++) heroFrames[i] = Resources.Load<Sprite>($"Sprites/hero/{heroArt}_{i}");
        }

        /// <summary>
        /// A 4×4 white texture at 100 pixels per unit, 0.04 units square, with its pivot at the
        /// left middle; callers scale it to size.
        /// </summary>
        private static Sprite WhiteSprite()
        {
            Texture2D tex = new Texture2D(4, 4);
            Color[] px = new Color[16];
            for (int i = 0; i < px.Length; i++) px[i] = Color.white;
            tex.SetPixels(px);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0, 0.5f), 100f);
        }

        /// <summary>
        /// Every renderer is a child of this object, so the whole scene goes with its transform;
        /// order sets the sort layer.
        /// </summary>
        private SpriteRenderer NewSprite(string objectName, int order)
        {
            GameObject go = new GameObject(objectName);
            go.transform.SetParent(transform);
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sortingOrder = order;
            return sr;
        }

        /// <summary>전투 장면이 차지할 화면 영역(정규화 좌표).</summary>
        public void SetViewport(Rect normalized)
        {
            cam.rect = normalized;
        }

        // ----------------------------------------------------------------------------------

        private static Vector3 TopOf(Slot s, float extra)
        {
            return new Vector3(s.Pos.x, Mathf.Min(s.Pos.y + s.Height * 0.75f + extra, MaxTextY), 0);
        }

        /// <summary>
        /// A miss shows gray text at 80% size. A crit uses gold at 1.45× and then changes the entry
        /// Spawn has just appended, which is why it reads the last item of texts.
        /// </summary>
        private void SpawnHit(HitResult hit, Vector3 pos, Color color, float size)
        {
            if (hit.Miss)
            {
                Spawn("빗나감", pos, new Color(0.8f, 0.82f, 0.88f), size * 0.8f);
                return;
            }
            if (hit.Crit)
            {
                SpawnDamage(hit.Damage, pos, new Color(1f, 0.86f, 0.25f), size * 1.45f);
                texts[texts.Count - 1].Pop = 1.6f; // 치명타는 더 크게 "툭" 튀어나온다
                texts[texts.Count - 1].Jitter = 0.05f;
                return;
            }
            SpawnDamage(hit.Damage, pos, color, size);
        }

        /// <summary>
        /// A 7-character string is drawn at 6/7 of its size, while shorter ones keep factor 1.
        /// </summary>
        private void SpawnDamage(double damage, Vector3 pos, Color color, float size)
        {
            string text = Balance.FormatDamage(damage);
            Spawn(text, pos, color, size * damageFontScale * Mathf.Min(1f, MaxDamageDigits / (float)text.Length), damageFont);
        }

        /// <summary>
        /// Four black copies are shifted 0.016 units left, right, down and up, one each, and placed
        /// behind by z 0.01 and sort order 19. UpdateTexts finds them again as child TextMeshes to
        /// fade them with the main text.
        /// </summary>
        private void Spawn(string text, Vector3 pos, Color color, float size, Font useFont = null)
        {
            useFont ??= font;
            GameObject go = new GameObject("FloatText");
            go.transform.SetParent(transform);
            go.transform.position = pos;
            TextMesh tm = NewTextMesh(go, text, size, color, 20, useFont);
            // 외곽선: 상하좌우로 검은 복사본.
            for (int i = 0; i < 4; i++)
            {
                GameObject o = new GameObject("Outline");
                o.transform.SetParent(go.transform, false);
                o.transform.localPosition = new Vector3((i < 2 ? i * 2 - 1 : 0) * 0.016f, (i >= 2 ? i * 2 - 5 : 0) * 0.016f, 0.01f);
                NewTextMesh(o, text, size, Color.black, 19, useFont);
            }
            texts.Add(new FloatingText { Mesh = tm, Pop = 1.35f });
        }

        /// <summary>
        /// The renderer must use the font's own material to draw its glyphs; the scale comes from
        /// fontSize 48 with characterSize size × 0.34.
        /// </summary>
        private TextMesh NewTextMesh(GameObject go, string text, float size, Color color, int order, Font useFont)
        {
            TextMesh tm = go.AddComponent<TextMesh>();
            tm.font = useFont;
            MeshRenderer r = tm.GetComponent<MeshRenderer>();
            r.sharedMaterial = useFont.material;
            r.sortingOrder = order;
            tm.text = text;
            tm.fontSize = 48;
            tm.characterSize = size * 0.34f;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.color = color;
            return tm;
        }

        /// <summary>
        /// Scales evenly so the sprite's height is height world units; with no sprite the previous
        /// scale and flip are kept.
        /// </summary>
        private static void SetHeight(SpriteRenderer sr, float height, bool flip = false)
        {
            if (sr.sprite == null) return;
            float scale = height / sr.sprite.bounds.size.y;
            sr.transform.localScale = new Vector3(scale, scale, 1f);
            sr.flipX = flip;
        }

        // ---- 갱신 ------------------------------------------------------------------------

        private void Update()
        {
            float dt = Time.deltaTime;
            // 레이드는 4장 그림을 쓴다.
            int wanted = battle.InRaid ? 4 : ArtChapter(battle.Player.Stage);
            // The background and platforms are redrawn only when the art chapter, raid state or
            // camera aspect changes, since ground width depends on the aspect.
            if (wanted != chapter || battle.InRaid != lastInRaid || !Mathf.Approximately(cam.aspect, lastAspect))
            {
                chapter = wanted;
                lastAspect = cam.aspect;
                lastInRaid = battle.InRaid;
                DrawBackground();
                DrawPlatforms();
            }
            UpdateHero(dt);
            UpdateCompanion(dt);
            UpdateMonsters(dt);
            UpdateEffects(dt);
            UpdateBolts(dt);
            UpdateBurst(dt);
            UpdateBurstTrail(dt);
            UpdateParticles(dt);
            UpdateTexts(dt);
        }

        /// <summary>
        /// While bursting and alive, drops two rising gold sparks every 0.06 s at random points on
        /// the hero's body.
        /// </summary>
        private void UpdateBurstTrail(float dt)
        {
            if (!battle.Bursting || battle.PlayerDead) return;
            burstTrail -= dt;
            if (burstTrail > 0) return;
            burstTrail = 0.06f;
            Vector2 at = heroPos + new Vector2(Random.Range(-0.35f, 0.35f), Random.Range(0.1f, 1.3f));
            Sparks(at, new Color(1f, 0.85f, 0.35f), 2, 1.2f, 0.08f, 0.5f, 2.5f); // "돌진" 잔상
        }
        /// <summary>
        /// While moving, the position is lerped along the move; a jump adds a sine arc peaking at
        /// 0.7 units halfway. Facing changes only when the move has more than 0.01 horizontal
        /// distance; when standing, the hero faces the primary target.
        /// </summary>
        private void UpdateHero(float dt)
        {
            moveTimer = Mathf.Max(0, moveTimer - dt);
            bool moving = moveTimer > 0;
            if (moving)
            {
                float t = 1f - moveTimer / moveTime;
                heroPos = Vector2.Lerp(moveFrom, moveTo, t);
                if (moveJump) heroPos.y += Mathf.Sin(t * Mathf.PI) * 0.7f;
                if (Mathf.Abs(moveTo.x - moveFrom.x) > 0.01f) facingLeft = moveTo.x < moveFrom.x;
            }
            else
            {
                heroPos = moveTo;
                if (battle.Primary != null) facingLeft = battle.Primary.X < heroPos.x;
            }

            if (heroArt != battle.Player.HeroArt) LoadHero(); // 외형이 바뀌었다(전사 등)

            attackAnim = Mathf.Max(0, attackAnim - dt);
            hurtAnim = Mathf.Max(0, hurtAnim - dt);
            const float frameTime = 0.1f;
            int frame;
            // Priority: dead, or hurt with no attack, comes first, then jump, attack, walk and
            // stand. The attack frame is 4 + floor((0.3 - attackAnim) / 0.1), so attackAnim 0.3
            // shows 4, 0.15 shows 5, and 0.1 or less shows 6.
            if (battle.PlayerDead || (hurtAnim > 0 && attackAnim <= 0)) frame = 7;
            else if (moving && moveJump) frame = 3; // 뜀 꼴
            else if (attackAnim > 0) frame = 4 + Mathf.Clamp(Mathf.FloorToInt((0.3f - attackAnim) / frameTime), 0, 2); // 공격 4-5-6
            else if (moving) frame = 1 + Mathf.FloorToInt(Time.time * 12f) % 2; // 걷기 1-2
            else frame = 0; // 기본(서 있는 상태)
            hero.sprite = heroFrames[frame];
            SetHeight(hero, HeroHeight, facingLeft);
            hero.transform.position = heroPos;
            // Only one tint shows: the first matching state in this chain wins, so burst glow
            // hides every status color.
            hero.color = battle.PlayerDead ? new Color(1f, 1f, 1f, 0.5f)
                : battle.Bursting ? Color.Lerp(Color.white, new Color(1f, 0.85f, 0.45f), 0.35f + 0.25f * Mathf.Sin(Time.time * 12f))
                : battle.BindTime > 0 ? new Color(0.6f, 0.6f, 0.65f)
                : battle.SlowTime > 0 ? new Color(0.82f, 0.66f, 0.5f)
                : battle.BiteTime > 0 ? new Color(1f, 0.7f, 0.7f)
                : battle.WetTime > 0 ? new Color(0.7f, 0.82f, 1f)
                : battle.MarkTime > 0 ? new Color(1f, 0.95f, 0.45f)
                : battle.BurnStacks > 0 ? new Color(1f, 0.65f, 0.4f)
                : battle.PoisonTime > 0 ? new Color(0.78f, 0.55f, 0.95f)
                : battle.DarkTime > 0 ? new Color(0.5f, 0.5f, 0.58f)
                : Color.white;
        }

        /// <summary>
        /// The companion stands on the side away from the hero's facing, 0.75 units off, and closes
        /// a dt × 6 part of the gap each frame. During its attack it jumps 0.2 units in the facing
        /// direction, and it bobs by up to 0.05 units.
        /// </summary>
        private void UpdateCompanion(float dt)
        {
            int main = battle.Player.MainCompanion;
            companion.enabled = main >= 0;
            if (main < 0) return;
            companionAnim = Mathf.Max(0, companionAnim - dt);
            int side = facingLeft ? 1 : -1;
            Vector2 goal = heroPos + new Vector2(side * 0.75f, 0f);
            companionPos = Vector2.Lerp(companionPos, goal, Mathf.Clamp01(dt * 6f)); // 따라오는 듯 느릿하게
            companion.sprite = companionArt[main];
            SetHeight(companion, 0.85f, !facingLeft);
            float lunge = companionAnim > 0 ? -side * 0.2f : 0f; // 공격 시에만 앞으로 튄다
            companion.transform.position = companionPos + new Vector2(lunge, 0.425f + Mathf.Abs(Mathf.Sin(Time.time * 5f)) * 0.05f);
        }

        private void UpdateMonsters(float dt)
        {
            foreach (Slot s in slots) DrawSlot(s, dt);
            DrawSlot(challengeSlot, dt);
        }

        /// <summary>
        /// Switches between frame 0 and 1 each half of a sine at 6 rad/s, about one full cycle
        /// every 1.05 s.
        /// </summary>
        private static int Hop(Slot s)
        {
            return Mathf.Sin(Time.time * 6f + s.Phase) > 0 ? 0 : 1;
        }

        /// <summary>
        /// A slot is drawn while it holds a monster or its death timer runs. Boss art skips the
        /// queen index: chapters 0-4 use their own index, and chapter 5 uses 6 up to chapter 7
        /// using 8. SetHeight resets the scale each frame, so the squash factors below never build
        /// up.
        /// </summary>
        private void DrawSlot(Slot s, float dt)
        {
            s.Death = Mathf.Max(0, s.Death - dt);
            s.Hit = Mathf.Max(0, s.Hit - dt);
            bool show = s.Monster != null;
            s.Sprite.enabled = show || s.Death > 0;
            if (s.Sprite.enabled)
            {
                bool boss = s.LastGrade == MonsterGrade.RegionBoss;
                s.Sprite.sprite = boss ? bossArt[s.Queen ? QueenArt : chapter < QueenArt ? chapter : chapter + 1] : monsterFrames[chapter, s.LastKind, Hop(s)];
                SetHeight(s.Sprite, s.Height, heroPos.x > s.Pos.x);
                // Over the death fade the ratio Death / DeathTime falls 1→0, widening the sprite
                // to 1.5× and flattening it to 0.7× while alpha goes to 0. A hit widens it by up
                // to 14% and pushes it up to 0.12 units away from the hero.
                float hit = show && s.Hit > 0 ? s.Hit / s.HitLife : 0f; // 1→0
                // 스쿼시 앤 스트레치 + 타격 밀림(옆으로 움찔, 보스는 거의 제자리에 선다)
                float push = Mathf.Sign(s.Pos.x - heroPos.x) * 0.12f * hit * (boss ? 0.4f : 1f);
                Vector3 k = s.Sprite.transform.localScale;
                if (!show)
                    k = new Vector3(k.x * (1f + 0.5f * (1f - s.Death / DeathTime)), k.y * (1f - 0.3f * (1f - s.Death / DeathTime)), 1f); // 찌부러지며 사라진다
                else
                    k = new Vector3(k.x * (1f + 0.14f * hit), k.y * (1f - 0.12f * hit), 1f);
                s.Sprite.transform.localScale = k;
                s.Sprite.transform.position = s.Pos + new Vector2(push, boss ? s.Height * 0.5f : 0f);
                Color tint = show && s.Hit > 0f ? Color.Lerp(s.Tint, new Color(1f, 0.45f, 0.45f), hit)
                    : show && s.Monster.StunTime > 0 ? new Color(0.6f, 0.6f, 0.7f)
                    : show && s.Monster.GuardTime > 0 ? new Color(0.55f, 0.75f, 1f)
                    : show && s.Monster.Enraged ? new Color(1f, 0.6f, 0.5f)
                    : s.Tint;
                tint.a = show ? 1f : s.Death / DeathTime;
                s.Sprite.color = tint;
            }

            // Bars show only when the monster is damaged or shielded; a shield turns the fill
            // blue. The back is 0.84 × 0.1 and starts 0.02 to the left, leaving a 0.02 border
            // around a fill at most 0.8 × 0.06 wide, scaled by Hp / MaxHp.
            bool guarded = show && s.Monster.Shield > 0;
            bool bars = show && (s.Monster.Hp < s.Monster.MaxHp || guarded);
            s.HpBack.enabled = s.HpFill.enabled = bars;
            if (bars)
            {
                Vector3 at = new Vector3(s.Pos.x - 0.4f, s.Pos.y + s.Height * (s.LastGrade == MonsterGrade.RegionBoss ? 0.95f : 0.72f), 0);
                Vector3 ws = whiteSprite.bounds.size;
                s.HpBack.transform.position = at + new Vector3(-0.02f, 0, 0);
                s.HpBack.transform.localScale = new Vector3(0.84f / ws.x, 0.1f / ws.y, 1f);
                s.HpFill.color = guarded ? new Color(0.45f, 0.85f, 1f) : new Color(0.92f, 0.3f, 0.35f);
                s.HpFill.transform.position = at;
                s.HpFill.transform.localScale = new Vector3(0.8f * (float)(s.Monster.Hp / s.Monster.MaxHp) / ws.x, 0.06f / ws.y, 1f);
            }

            // The effect grows by its elapsed time, so a 0.4 s skill effect is 0.2 units taller at
            // 0.2 s, and it fades as FxTime runs out.
            s.FxTime = Mathf.Max(0, s.FxTime - dt);
            s.Fx.enabled = s.FxTime > 0;
            if (s.Fx.enabled)
            {
                s.Fx.transform.position = new Vector3(s.Pos.x, s.Pos.y + s.Height * 0.5f, 0); // 몸통에 겹치게
                SetHeight(s.Fx, s.FxHeight + (s.FxLife - s.FxTime), facingLeft);
                s.Fx.color = new Color(1, 1, 1, s.FxTime / s.FxLife);
            }
        }

        /// <summary>
        /// The camera is moved by a random offset within ±shake each frame; a 0.12 shake dies out
        /// after 0.12 s. The flash in UpdateBurst follows this position.
        /// </summary>
        private void UpdateEffects(float dt)
        {
            shake = Mathf.Max(0, shake - dt);
            cam.transform.position = new Vector3(Random.Range(-shake, shake), Random.Range(-shake, shake), -10);
        }

        /// <summary>
        /// The loop runs backward so RemoveAt does not skip entries. Scale eases from Pop to 1 over
        /// 0.09 s, the jitter lasts 0.15 s, the rise speed is 3 - 6 × age but at least 0.4, and
        /// alpha 1.6 - 2.2 × age is full until about 0.27 s and zero near 0.727 s, just before the
        /// object is destroyed at 0.73 s.
        /// </summary>
        private void UpdateTexts(float dt)
        {
            for (int i = texts.Count - 1; i >= 0; i--)
            {
                FloatingText f = texts[i];
                f.Age += dt;
                // 팍 튀어나온 뒤 줄어들어 자리 잡고, 그 직후에 떠오르며 페이드아웃한다.
                float pop = f.Age < 0.09f ? Mathf.Lerp(f.Pop, 1f, f.Age / 0.09f) : 1f;
                f.Mesh.transform.localScale = new Vector3(pop, pop, 1f);
                f.Mesh.transform.position += new Vector3(f.Age < 0.15f ? Random.Range(-f.Jitter, f.Jitter) : 0f, dt * Mathf.Max(0.4f, 3f - f.Age * 6f), 0);
                Color c = f.Mesh.color;
                c.a = Mathf.Clamp01(1.6f - f.Age * 2.2f);
                f.Mesh.color = c;
                foreach (TextMesh tm in f.Mesh.GetComponentsInChildren<TextMesh>())
                {
                    if (tm != f.Mesh) tm.color = new Color(0, 0, 0, c.a);
                }
                if (f.Age >= 0.73f)
                {
                    Destroy(f.Mesh.gameObject);
                    texts.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Each platform is scaled evenly so its width equals the length from Field, then offset by
        /// TopInset from its base y.
        /// </summary>
        private void DrawPlatforms()
        {
            for (int i = 0; i < Field.Platforms.Length; i++)
            {
                (double centerX, double baseY, double len) = Field.Platforms[i];
                SpriteRenderer r = platformRenderers[i];
                r.sprite = platformArt[chapter, PlatformArt[i]];
                Vector3 size = r.sprite.bounds.size;
                float s = (float)len / size.x;
                r.transform.localScale = new Vector3(s, s, 1f);
                r.transform.position = new Vector3((float)centerX, (float)baseY + size.y * s * (TopInset[chapter] - 0.5f), 0f);
            }
        }

        /// <summary>
        /// Themes at or above 8 wrap: theme 10 uses chapter 2 art.
        /// </summary>
        private static int ArtChapter(int stage)
        {
            int theme = Balance.ThemeOf(stage);
            return theme >= ArtChapters ? theme % ArtChapters : theme;
        }

        /// <summary>심층 스테이지 배경은 서늘한 보랏빛으로 식힌다.</summary>
        private static Color BackgroundTint(int stage)
        {
            return Balance.IsDeep(stage) ? new Color(0.62f, 0.62f, 0.8f) : Color.white;
        }

        /// <summary>
        /// The background is scaled to the view height, 6 units at size 3, with copies at -w, 0 and
        /// w. The ground band is the bottom 6% of that texture, cached per chapter, stretched to
        /// the view width plus 2 and lift + 0.1 tall, with its bottom at the view's bottom edge.
        /// With lift 1.05 it is 1.15 tall and centered at y -2.425.
        /// </summary>
        private void DrawBackground()
        {
            Sprite art = backgrounds[chapter];
            if (art == null) return;
            bgB.color = bgC.color = bgA.color = battle.InRaid ? Color.white
                : BackgroundTint(battle.Player.Stage);
            float lift = BackgroundLifts[chapter];
            bgA.sprite = bgB.sprite = bgC.sprite = art;
            float worldH = cam.orthographicSize * 2f;
            float f = worldH / art.bounds.size.y;
            float w = art.bounds.size.x * f;
            bgA.transform.localScale = bgB.transform.localScale = bgC.transform.localScale = new Vector3(f, f, 1f);
            bgA.transform.position = new Vector3(0, lift, 5f);
            bgB.transform.position = new Vector3(w, lift, 5f); // 세 장을 타일링
            bgC.transform.position = new Vector3(-w, lift, 5f);

            // 화면 아래 어둡게 누른 바닥 띠 — 배경 그림의 아래쪽을 잘라 쓴다.
            if (groundSprites[chapter] == null)
            {
                Texture2D tex = art.texture;
                groundSprites[chapter] = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height * 0.06f), new Vector2(0.5f, 0.5f), art.pixelsPerUnit);
            }
            ground.sprite = groundSprites[chapter];
            ground.color = new Color(0.42f, 0.42f, 0.46f); // 배경보다 한 톤 더 눌러 발판이 돋보이게
            Vector3 gs = ground.sprite.bounds.size;
            float width = worldH * cam.aspect + 2f;
            ground.transform.localScale = new Vector3(width / gs.x, (lift + 0.1f) / gs.y, 1f);
            ground.transform.position = new Vector3(0, -cam.orthographicSize + (lift + 0.1f) * 0.5f, 4f);
        }

        /// <summary>
        /// State for one standing position, reused by each monster placed there; the renderers are
        /// never destroyed.
        /// </summary>
        private class Slot
        {
            public Vector2 Pos;
            public SpriteRenderer Sprite;
            public SpriteRenderer Fx;
            public SpriteRenderer HpBack;
            public SpriteRenderer HpFill;
            public Monster Monster;
            public float Phase;
            /// <summary>
            /// Death and Hit are countdowns in seconds, lowered in DrawSlot; Death &gt; 0 keeps a
            /// cleared slot visible.
            /// </summary>
            public float Death;
            public float Hit;
            public float FxTime;
            public float FxLife;
            public float FxHeight;
            /// <summary>
            /// LastKind, LastGrade and Queen keep the last monster's look after Monster is set to
            /// null.
            /// </summary>
            public int LastKind;
            public MonsterGrade LastGrade;
            public bool Queen;
            /// <summary>
            /// Divisor for the hit ratio; Attach leaves it alone and OnMonsterHit sets it with Hit.
            /// </summary>
            public float HitLife = 0.1f;
            public float Height = MonsterHeight;
            public Color Tint = Color.white;
        }

        private class FloatingText
        {
            public TextMesh Mesh;
            /// <summary>
            /// Age is seconds since spawn; Jitter is the side shake range and Pop the starting
            /// scale.
            /// </summary>
            public float Age;
            public float Jitter;
            public float Pop = 1f;
        }

        private class Particle
        {
            public SpriteRenderer Sprite;
            public Vector2 Pos;
            public Vector2 Vel;
            /// <summary>
            /// A Life of zero or below marks the particle free for Sparks to reuse.
            /// </summary>
            public float Life;
            public float MaxLife;
            public float Size;
            public float Gravity;
            public Color Color;
        }

        private class Bolt
        {
            public SpriteRenderer Sprite;
            public Vector2 From;
            public Vector2 To;
            /// <summary>
            /// Remaining flight time, counted down from BoltTime; zero or below means the bolt is
            /// free.
            /// </summary>
            public float Time;
        }
    }
}

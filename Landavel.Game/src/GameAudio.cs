using UnityEngine;
using Landavel.Core;

namespace Landavel.Game
{
    /// <summary>
    /// 전투 효과음과 구간별 배경 음악을 코드로 합성해 낸다.
    /// </summary>
    public class GameAudio : MonoBehaviour
    {
        const string VolumeKey = "sfx_volume";
        const string MusicKey = "bgm_volume";
        const int Rate = 22050;

        // 같은 소리를 너무 잦게 재생하면 건너뛴다.
        const float MinGap = 0.07f;

        enum Sfx { Hit, Crit, Skill, Kill, Hurt, Level, Clear, Fail, Click }

        AudioSource source;
        AudioSource musicSource;
        AudioClip[] clips;
        float[] lastPlayed;
        /// <summary>
        /// -1 makes the first Update build and start a song, unless RegionOf returns -1.
        /// </summary>
        int musicRegion = -1;
        AutoBattle battle;

        /// <summary>이쪽에서 직접 정한 소리 크기(0~1). 기본 50%.</summary>
        public double Volume { get; private set; }

        /// <summary>음악(스테이지 전용) 크기.</summary>
        public double MusicVolume { get; private set; }

        /// <summary>지금 음악이 나는지(곡이 바뀌어도 계속 돈다). 확인하려고 노출한다.</summary>
        public bool MusicPlaying => musicSource.isPlaying;

        /// <summary>들리는 곡과 길이 — 무엇이 나는지 보여준다.</summary>
        public string MusicName =>
            musicSource.clip == null ? "" : $"{musicSource.clip.name} {musicSource.clip.length:0.0}s";

        public void Init(AutoBattle battle)
        {
            this.battle = battle;
            musicSource = gameObject.AddComponent<AudioSource>();
            musicSource.playOnAwake = false;
            musicSource.loop = true;
            MusicVolume = PlayerPrefs.GetFloat(MusicKey, (float)SoundSettings.DefaultMusicVolume);
            // Music volume lives on its own source. Effect volume is passed to each PlayOneShot
            // instead, which is why ChangeVolume never touches the source.
            musicSource.volume = (float)MusicVolume;                 // 음악은 곡 안에서 끄지 않는다(스테이지 내내)

            // 소리를 들을 귀가 있어야 한다.
            if (FindAnyObjectByType<AudioListener>() == null) gameObject.AddComponent<AudioListener>();
            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            Volume = PlayerPrefs.GetFloat(VolumeKey, (float)SoundSettings.DefaultVolume);

            // 곡은 AutoBattle에 손대지 않고, 구간이 바뀔 때 틀어 바꾼다(Update).

            clips = new[]
            {
                Tone("hit", 0.07f, 520f, 260f, 0.50f, 0.45f),             // 치기(일반)
                Tone("crit", 0.11f, 900f, 420f, 0.70f, 0.40f),             // 크리티컬 — 짧고 높다
                Tone("skill", 0.28f, 300f, 1100f, 0.65f, 0.25f),           // 스킬 — 기합 섞인 긴 음
                Tone("kill", 0.12f, 440f, 880f, 0.55f, 0f),                // 처치 마무리
                Tone("hurt", 0.10f, 180f, 90f, 0.60f, 0.50f),              // 몬스터 공격 — 낮고 튄다
                Melody("level", 0.09f, 0.6f, 523f, 659f, 784f, 1047f),     // 레벨업
                Melody("clear", 0.12f, 0.65f, 659f, 784f, 988f, 1319f),    // 도전 통과
                Melody("fail", 0.16f, 0.55f, 392f, 330f, 247f),            // 도전 실패 — 내림
                Tone("click", 0.04f, 880f, 700f, 0.35f, 0f)  // 버튼 손맛
            };
            lastPlayed = new float[clips.Length];
            // -1 marks a sound never played, so its first play is never throttled, even while
            // unscaledTime is still below MinGap.
            for (int i = 0; i < lastPlayed.Length; i++) lastPlayed[i] = -1;

            // Misses make no sound, and a critical hit plays instead of the normal hit, not on top
            // of it.
            battle.PlayerAttacked += r => { if (!r.Miss) Play(r.Crit ? Sfx.Crit : Sfx.Hit); };
            battle.SkillCast += (_, __) => Play(Sfx.Skill);                      // SkillCast(skill, hit)
            battle.MonsterKilled += (g, e) => Play(Sfx.Kill);                    // MonsterKilled(gold, exp)
            battle.MonsterAttacked += d => Play(Sfx.Hurt);                       // MonsterAttacked(damage)
            battle.LeveledUp += _ => Play(Sfx.Level);                            // LeveledUp(lv)
            battle.StageCleared += _ => Play(Sfx.Clear);                         // StageCleared(stage)
            battle.ChallengeFailed += _ => Play(Sfx.Fail);                       // ChallengeFailed(timeout)
            battle.PlayerDied += () => Play(Sfx.Fail);

            // This is assigned, not added, so after a restart only the newest GameAudio answers
            // clicks.
            UiKit.Clicked = () => Play(Sfx.Click);                               // 버튼을 누를 때
        }

        /// <summary>버튼에서 부른다: 1=한 칸 크게, -1=한 칸 작게.</summary>
        public void ChangeVolume(int steps)
        {
            Volume = SoundSettings.StepVolume(Volume, steps);
            PlayerPrefs.SetFloat(VolumeKey, (float)Volume);
            PlayerPrefs.Save();
        }

        /// <summary>음악(스테이지) 크기도 같은 버튼으로 조절한다.</summary>
        public void ChangeMusicVolume(int steps)
        {
            MusicVolume = SoundSettings.StepVolume(MusicVolume, steps);
            musicSource.volume = (float)MusicVolume;
            PlayerPrefs.SetFloat(MusicKey, (float)MusicVolume);
            PlayerPrefs.Save();
        }

        // 구간이 바뀔 때만 그 구간의 곡을 만든다.
        void Update()
        {
            int region = Balance.RegionOf(battle.Player.Stage);
            if (region == musicRegion) return;
            musicRegion = region;
            // The old song was made in code, so it is destroyed before the next replaces it.
            if (musicSource.clip != null) Destroy(musicSource.clip);
            musicSource.clip = Song(region);
            musicSource.Play();
        }

        // ── 곡 ─────────────────────────────────────────────────────────────
        // 구간마다 정한 화음 8마디 위에 가락을 얹어, 한 바퀴 도는 곡을 만든다.
        static AudioClip Song(int region)
        {
            var plan = new MusicPlan(region);

            // 한 칸은 반 박이다. 한 마디는 8칸, 곡은 8마디.
            int step = (int)(Rate * 60.0 / plan.Bpm / 2);
            var song = new float[step * MusicPlan.StepsPerBar * MusicPlan.Bars];
            for (int bar = 0; bar < MusicPlan.Bars; bar++)
            {
                int root = plan.Chords[bar];
                int at = bar * MusicPlan.StepsPerBar * step;
                // Each bar holds the root an octave down, the root itself, and the fifth above it.
                foreach (var semitone in new[] { root - 12, root, root + 7 })
                    Note(song, at, step * MusicPlan.StepsPerBar, semitone, 0.09f, false);
            }

            for (int i = 0; i < plan.Melody.Length; i++)     // int.MinValue는 쉼표
                if (plan.Melody[i] != MusicPlan.Rest)
                    Note(song, i * step, step * 3, plan.Melody[i], 0.16f, true);

            return Clip($"song{region}", song);
        }

        static void Note(float[] data, int start, int length, int semitone, float gain, bool bright)
        {
            // Semitone 0 is 261.63 Hz and every 12 semitones doubles it. So 12 gives 523.26 Hz and
            // -12 gives about 130.8 Hz.
            double freq = 261.63 * System.Math.Pow(2, semitone / 12.0);
            double w = 2 * System.Math.PI * freq / Rate;
            for (int i = 0; i < length; i++)
            {
                float t = (float)i / length;
                // 가락(bright)은 갈수록 잦아들고, 화음은 끝자락에서만 닫힌다.
                float env = Mathf.Min(1f, i / 300f) * (bright ? (1 - t) * (1 - t) : Mathf.Min(1f, (1 - t) * 6f));
                double voice = System.Math.Sin(w * i);                        // 한 가락
                if (bright) voice = voice * 0.8 + System.Math.Sin(w * i * 2) * 0.2;
                // The modulo wraps a note's tail past the end of the buffer back to the start. The
                // last melody notes therefore ring into the first bar and the loop has no seam.
                // The += mixes overlapping notes.
                data[(start + i) % data.Length] += (float)voice * env * gain;
            }
        }

        // ── 소리 ───────────────────────────────────────────────────────────
        void Play(Sfx sfx)
        {
            int key = (int)sfx;
            // The gap is kept per sound and measured in unscaled time, so it still holds when
            // timeScale is 0. At zero volume nothing plays and the timestamp is left as it was.
            if (Volume <= 0 || (lastPlayed[key] >= 0 && Time.unscaledTime - lastPlayed[key] < MinGap)) return;
            lastPlayed[key] = Time.unscaledTime;
            source.PlayOneShot(clips[key], (float)Volume);
        }

        /// <summary>만든 소리 — 이름과 길이와 들리는 세기.</summary>
        public string DescribeClips()
        {
            var parts = new string[clips.Length];
            for (int i = 0; i < clips.Length; i++)
            {
                var data = new float[clips[i].samples];
                clips[i].GetData(data, 0);
                float peak = 0;
                foreach (float v in data) peak = Mathf.Max(peak, Mathf.Abs(v));
                parts[i] = $"{clips[i].name} {clips[i].length:0.00}s {peak:0.00}";
            }
            return string.Join(", ", parts);
        }

        // 음높이가 from→to로 미끄러지고 갈수록 잦아드는 톤. noise는 거친 정도(충돌음).
        static AudioClip Tone(string name, float seconds, float from, float to, float gain, float noise)
        {
            int length = (int)(Rate * seconds);
            var data = new float[length];
            // The seed comes from the name and the start pitch, so each noisy tone sounds the same
            // on every launch.
            var rng = new System.Random(name.Length * 31 + (int)from);
            Fill(data, 0, length, from, to, gain, noise, rng);
            return Clip(name, data);
        }

        static AudioClip Melody(string name, float noteSeconds, float gain, params float[] notes)
        {
            int length = (int)(Rate * noteSeconds), total = length * notes.Length;
            var data = new float[total];
            for (int n = 0; n < notes.Length; n++)
                Fill(data, n * length, length, notes[n], notes[n], gain, 0, null);
            return Clip(name, data);
        }

        static void Fill(float[] data, int start, int length, float from, float to,
                         float gain, float noise, System.Random rng)
        {
            double phase = 0;
            for (int i = 0; i < length; i++)
            {
                float t = (float)i / length;
                // Phase is added up step by step rather than taken as sin(w * i), so a pitch
                // sliding from→to stays continuous.
                phase += 2 * System.Math.PI * Mathf.Lerp(from, to, t) / Rate;
                // The 40-sample opening, about 1.8 ms, keeps the first samples from jumping
                // straight to full level.
                float env = Mathf.Min(1f, i / 40f) * (1 - t) * (1 - t);   // 끊기지 않게 여는 구간 + 잦아듦
                float voice = (float)System.Math.Sin(phase);
                if (rng != null) voice = voice * (1 - noise) + ((float)rng.NextDouble() * 2 - 1) * noise;
                data[start + i] = voice * env * gain;
            }
        }

        static AudioClip Clip(string name, float[] data)
        {
            // The clip is one channel, not streamed, at Rate, so SetData can fill all of it at
            // once.
            var clip = AudioClip.Create(name, data.Length, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}

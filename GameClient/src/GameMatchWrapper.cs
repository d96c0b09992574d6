/*
 * A Unity component that creates one GameMatch when it wakes and forwards the engine's lifecycle
 * calls to it. Awake builds the match from the Common.Game.Net.instance object, attaches input and
 * trace components to the same GameObject, stores a shadow distance and calls the audio manager's
 * listener lock with false. Start and Update pass straight through to the match. OnDestroy kills
 * the match and drops the reference.
 */
using UnityEngine;
using System.Diagnostics;

namespace GameClient
{
    //-------------------------------------
    // GameMatchWrapper - класс оборачивает GameMatch, выставляет нужные настройки и т.п.

	public class GameMatchWrapper : MonoBehaviour
	{
        private struct Settings
		{
			public float shadowDistance;
		};
	
		/// <summary>
		/// Settings is a struct, so its field can be assigned in Awake without creating an instance
		/// first.
		/// </summary>
		private Settings curSettings;
	    
        /// <summary>
        /// Set in Awake and cleared in OnDestroy, so code that reads it after destruction gets
        /// null.
        /// </summary>
        public GameMatch gameMatch { get; private set; }

        void Awake()
        {
            ClientMonitor.logger.Log( Common.Debug.LogTag.General, "creating GameMatch object" );
            gameMatch = new GameMatch( Common.Game.Net.instance );

            // AddComponent runs each new component's Awake immediately, so both exist before this
            // object's Start starts the match.
            gameObject.AddComponent<InputController>();
            gameObject.AddComponent<TraceEmitter>();

            curSettings.shadowDistance = 40.0f;

            GameClient.Audio.AudioManager.LockAudioListener( false );
        }

        public void Start()
        {
            // Start comes after Awake, so the match already exists and the extra components are
            // attached when it starts.
            gameMatch.Start();
        }

        public void Update()
        {
            // Advances the match once per rendered frame, so the call rate follows the frame rate.
            gameMatch.Update();
        }

        void OnDestroy()
        {
            ClientMonitor.logger.Log( Common.Debug.LogTag.General, "destroing GameMatch" );
            // The match is killed first, then the property is cleared so nothing keeps using a
            // killed match through gameMatch.
            gameMatch.Kill();
            gameMatch = null;
        }

        /// <summary>
        /// Russian help text for developer hotkeys and network statistics; it gives fakeLag a range
        /// of 0 to 150, fakeJitter at most 20% of fakeLag, and fakePacketLoss 0 to 10 percent.
        /// </summary>
        private const string helpString =
@"
===========================================
            Помощь для новичков:
===========================================
 Shift+1 -- включает режим разработчика
 Shift+2 -- показывает график, где ticks - количество тиков за кадр, lead - значение leadTime (время предсказания в тиках)
 Shift+3 -- показывает разброс пуль
 
 Shift+U,I -- подкрутить fakeLag [0, 150] (в одну сторону, к пингу прибавляется два раза - на вход и на выход)
 Shift+J,K -- подкрутить fakeJitter [не больше 20% от fakeLag] (разброс, дополнительный случайный лаг)
 Shift+N,M -- подкрутить fakePacketLoss [0, 10] (процент потерянных пакетов)
-------------------------------------------
 Lost commands - количество пропущенных сервером команд - из-за потерь пакетов, ведёт к misprediction
 Idled ticks - сколько тиков мы сидели без апдейта логики (бывает, если ушли слишком далеко от сервера)
 Extrapolated ticks - сколько тиков было проэкстраполировано (не хватило данных сервера, не должно быть заметно)

 lerp/lead time - время в тиках для interpolation time / prediction time
 applyLag - насколько мы отходим от последнего полученного значения, минимум и максимум
 server future commands - сколько у сервера лишних команд, минимум и максимум
 calculated lead - на сколько тиков визуально отстает мир вокруг нас
 
 MISPREDICTION - прокрутка локального стейта, при несовпадении с сервером, вызывает визуальный лаг
 PROKRUCHENO - выявлена прокрутка - визуально лагает, бывает на респавне и после лага
 COMMAND LOSS - количество потерянных команд - ведёт к misprediction
 APPLY TIMEOUT - прокрутка при слишком большом лаге от сервера - вызывает визуальный лаг

 PODKRUTKA - подкрутка ожидаемого времени сервера, само по себе ни на что не влияет, 
                         служебная инфа, вас она не должна волновать, проходите мимо, тут не на что смотреть
        ";


    }

}

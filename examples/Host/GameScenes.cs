// The game's scenes as the host builds them: what the plugin finds when a scene loads.
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    public static class GameScenes
    {
        public static void Register()
        {
            SceneManager.RegisterScene("Main-Menu", () => { });
            SceneManager.RegisterScene("Game-Main", BuildGameMain);
        }

        /// <summary>The level: the game's managers, and the player with its camera.</summary>
        private static void BuildGameMain()
        {
            new GameObject("GameManager", typeof(CL_GameManager), typeof(InputManager), typeof(SettingsManager));

            var player = new GameObject("Player");
            player.transform.position = new Vector3(0f, 0f, 0f);
            var controller = player.AddComponent<CharacterController>();
            controller.center = new Vector3(0f, 1f, 0f);
            var camera = new GameObject("Main Camera", typeof(Camera));
            camera.tag = "MainCamera";
            camera.transform.SetParent(player.transform, false);
            camera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            camera.GetComponent<Camera>().nearClipPlane = 0.1f;
            ENT_Player entity = player.AddComponent<ENT_Player>();
            entity.cCon = controller;
            entity.cam = camera.GetComponent<Camera>();
            entity.camTransform = camera.transform;
        }
    }
}

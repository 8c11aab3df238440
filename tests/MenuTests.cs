/*
 * Drives the main menu through button clicks: the cursor and time scale it restores on load, the
 * tips screen, the new-game screen with its difficulty and ability choices, and a start whose
 * gameplay scene cannot be loaded. Choices are read back from NewGameSettings, and screens are
 * checked by the UI text on display.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class MenuTests
{
    [Fact]
    public void MainMenuFreesTheCursorAndOpensItsScreens()
    {
        Play.Start();
        // The level locks the cursor and the time scale is zeroed here, so the checks after
        // loading show that the menu itself resets both.
        Time.timeScale = 0f;
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        SceneManager.LoadSceneAsync("MainMenu");
        Play.Frames(2);
        Assert.Equal(1f, Time.timeScale);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(Cursor.visible);

        Play.Click("Tips");
        Assert.Contains("СОВЕТЫ", Play.Screen());
        Play.Click("Back");
        // The screen is read one frame after Back, once the tips text has had time to go away.
        Play.Frames(1);
        Assert.DoesNotContain("СОВЕТЫ", Play.Screen());

        Play.Click("Play");
        Assert.True(Object.FindFirstObjectByType<NewGameMenu>().IsOpen);
        Play.Click("Quit");
        Assert.True(EngineHost.QuitRequested);
    }

    [Fact]
    public void NewGameHighlightsDescribesAndStoresTheChoice()
    {
        Play.Start("MainMenu");
        Play.Click("Play");
        Play.Click("Difficulty 2");
        Play.Click("Ability 1");
        // Buttons are named by index; the chosen difficulty and ability share one highlight
        // colour, which differs from that of an unchosen button.
        Color chosen = Play.Find<Image>("Difficulty 2").color, other = Play.Find<Image>("Difficulty 0").color;
        Assert.NotEqual(chosen, other);
        Assert.Equal(chosen, Play.Find<Image>("Ability 1").color);
        Assert.Contains("Гарнизоны вдвое больше", Play.Screen());
        Assert.Contains("Быстрые ноги: +5%", Play.Screen());

        Play.Click("Back");
        Play.Frames(1);
        Assert.False(Object.FindFirstObjectByType<NewGameMenu>().IsOpen);
        // After Back the stored difficulty is still Medium, so choices made on the screen are
        // stored only when the game starts.
        Assert.Equal(GameDifficulty.Medium, NewGameSettings.Difficulty);

        Play.Click("Play");
        Play.Click("Difficulty 2");
        Play.Click("Ability 1");
        Play.Click("Start Game");
        Play.Frames(1);
        Assert.Equal("SampleScene", SceneManager.GetActiveScene().name);
        // Once Start Game stores them, Difficulty 2 reads as Hard and Ability 1 as Fast Legs.
        Assert.Equal(GameDifficulty.Hard, NewGameSettings.Difficulty);
        Assert.Equal(CreatureAbility.FastLegs, NewGameSettings.Ability);
    }

    [Fact]
    public void MissingGameplaySceneLeavesTheMenuUsable()
    {
        Play.Start("MainMenu");
        // Pointing the menu at a scene name that does not exist makes the start fail.
        Object.FindFirstObjectByType<MainMenuController>().Set("gameplayScene", "Missing Scene");
        Play.Click("Play");
        Play.Click("Start Game");
        Play.Frames(1);
        Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
        Assert.Contains("Игровая сцена недоступна", Play.Screen());
        // The failed start leaves the Play button interactable, and the new-game screen can still
        // be closed and opened again.
        Assert.True(Play.Find<Button>("Play").interactable);
        Play.Click("Back");
        Play.Frames(1);
        Play.Click("Play");
        Assert.True(Object.FindFirstObjectByType<NewGameMenu>().IsOpen);
    }
}

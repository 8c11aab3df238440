/*
 * Checks that starting the main menu halves the audio listener's master volume.
 */
using UnityEngine;
using Xunit;

public class GameAudioTests
{
    [Fact]
    public void MasterVolumeIsHalfFromTheStart()
    {
        AudioListener.volume = 1f;
        Play.Start("MainMenu");
        Assert.Equal(0.5f, AudioListener.volume);
    }
}

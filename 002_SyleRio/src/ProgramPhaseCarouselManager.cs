/*
 * Keeps a list of programs, each with phases, and drives two carousels: one slide per program, and
 * phase slides for the current program. Adding the first program selects it; SetProgram rewrites
 * phase slides in place and deactivates those past the program's phase count. Previous and Next
 * wrap around the ends.
 */
using System.Collections.Generic;
using UnityEngine;

public class ProgramPhaseCarouselManager : MonoBehaviour
{
    public class CarouselProgram
    {
        public string Title;
        public string Description;
        public List<CarouselPhase> Phases;
    }

    public class CarouselPhase
    {
        public string Title;
        public string Description;
        public int SessionsComplete;
        public int SessionsTotal;
    }

    public Carousel ProgramCarousel;
    public Carousel PhaseCarousel;

    private List<CarouselProgram> programs;
    /// <summary>
    /// -1 means no program is selected; AddProgram uses it to select the first program added.
    /// </summary>
    private int currentProgramIndex = -1;

    ProgramPhaseCarouselManager()
    {
        programs = new List<CarouselProgram>();
    }

    public void Clear()
    {
        programs.Clear();
        ProgramCarousel.Clear();
        PhaseCarousel.Clear();
        currentProgramIndex = -1;
    }

    public void AddProgram(string title, string description, List<CarouselPhase> phases)
    {
        programs.Add(new CarouselProgram()
        {
            Title = title,
            Description = description,
            Phases = phases
        });

        ProgramCarousel.AddSlide(title, 0, 0, description, true);
        // set current program to first
        if (currentProgramIndex == -1)
        {
            SetProgram(0);
        }
    }

    /// <summary>
    /// Both wrap, e.g. with 3 programs Previous from 0 goes to 2 and Next from 2 goes to 0.
    /// </summary>
    public void PreviousProgram() => SetProgram(currentProgramIndex - 1 < 0 ? programs.Count - 1 : currentProgramIndex - 1);
    public void NextProgram() => SetProgram((currentProgramIndex + 1) % programs.Count);
    public void SetProgram(int programIndex, int phaseIndex = 0)
    {
        currentProgramIndex = programIndex;
        ProgramCarousel.SetSlide(programIndex);
        // The program slide is set before this range check; phase slides change only for a valid
        // index.
        if (programIndex >= 0 && programIndex < programs.Count)
        {
            int i = 0;
            for (; i < programs[programIndex].Phases.Count; i++)
            {
                var phase = programs[programIndex].Phases[i];
                PhaseCarousel.SetSlide(i, phase.Title, phase.SessionsComplete, phase.SessionsTotal, phase.Description, false);
            }
            // i ends at the phase count, so i - 1 is the last slide in use; e.g. 2 phases
            // deactivate slides after index 1.
            PhaseCarousel.DeactiveSlidesAfterIndex(i - 1);
            PhaseCarousel.SetSlide(phaseIndex);
        }
    }
}

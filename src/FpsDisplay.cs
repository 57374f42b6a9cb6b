/*
 * Measures frame rate in blocks of 30 frames using unscaled real time. It exposes the average FPS
 * and the slowest frame time of the last completed block; both stay 0 until the first block
 * finishes.
 */
using UnityEngine;

namespace Bellanor
{
	public class FpsDisplay : MonoBehaviour
	{
		private const int FRAME_SAMPLE = 30;
		
		private int   _currentFrame;
		private float _currentTime;
		private float _currentWorseTime;
		private float _worseTime;
		private float _averagefps;
		private float _lastTime;
		
		public float worseTime
		{
			get {return _worseTime;}
		}

		public float averagefps
		{
			get {return _averagefps;}
		}
		
		void Update()
		{
			// The first frame only records a start time, since zero means no earlier sample
			// exists.
			if(_lastTime == 0)
			{
				_lastTime = Time.realtimeSinceStartup;
				return;
			}

			float delta = Time.realtimeSinceStartup - _lastTime;
			_lastTime = Time.realtimeSinceStartup;
			
			// add information of the last frame
			_currentFrame++;
			_currentTime += delta;
			if(_currentWorseTime < delta)
				_currentWorseTime = delta;
			
			// Compute every FRAME_SAMPLE
			if(_currentFrame == FRAME_SAMPLE)
			{
				// save worse time
				_worseTime = _currentWorseTime;

				// Calcul of average
				float averageFrameTime = _currentTime / _currentFrame;
				// Example: 30 frames totalling 0.5 s give 0.5 / 30 ≈ 0.0167 s per frame, which is
				// 60 fps.
				_averagefps = 1 / averageFrameTime;
				
				// prepare for next sampling
				_currentFrame = 0;
				_currentTime = 0;
				_currentWorseTime = 0;
			}
		}
	}
}

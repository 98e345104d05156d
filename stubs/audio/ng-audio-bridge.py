# Stand-in for the audio device bridge: it runs until killed.
import threading

threading.Event().wait()

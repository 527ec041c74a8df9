#!/usr/bin/env python3
"""Stand-in for the iRacing sim (which can't run here): simulates a short league event and writes
it as the recording sample.yaml + sample.csv that the IRSDKSharper stand-in plays (format: see
stubs/IRSDKSharper/Recording.cs). Run: python3 stubs/recordings/make_sample.py

Session 0: 90 s of qualifying (one car goes off on its last lap). Session 1: an 8-lap race: grid,
parade lap behind the pace car, green, a pass on lap 1, a battle for the lead that becomes a pass for
the lead on lap 3, an off-track, a green-flag pit stop, a crash that leaves a car stopped off the
track, a full-course caution with the pace car, a restart and another pass, the white and chequered
flags, every car home. Cars follow a phantom car round a made-up 1 km circuit: a car is where the
phantom was `g` seconds (of the phantom's clock) ago, so time gaps are exact."""
import bisect, math, os

DT = 0.1
# ---- the track: a closed curve, its heading, and a speed profile from its curvature ----
N = 1500
def point(i):
    th = math.tau * i / N
    r = 160 * (1 + 0.22 * math.cos(2 * th) + 0.07 * math.sin(3 * th))
    return r * math.cos(th), r * math.sin(th)
pts = [point(i) for i in range(N)]
seg = [math.dist(pts[i], pts[(i + 1) % N]) for i in range(N)]
cum = [0.0]
for s in seg: cum.append(cum[-1] + s)
L = cum[-1]
wrap = lambda a: a - round(a / math.tau) * math.tau
head = [math.atan2(pts[(i + 1) % N][1] - pts[i][1], pts[(i + 1) % N][0] - pts[i][0]) for i in range(N)]
vp = [min(48.0, math.sqrt(14 * (seg[i - 1] + seg[i]) / max(abs(wrap(head[(i + 1) % N] - head[i - 1])), 1e-9)))
      for i in range(N)]
for _ in range(3):
    for i in reversed(range(N)): vp[i] = min(vp[i], math.sqrt(vp[(i + 1) % N] ** 2 + 22 * seg[i]))
    for i in range(N): vp[i] = min(vp[i], math.sqrt(vp[i - 1] ** 2 + 10 * seg[i - 1]))
tcum = [0.0]
for i in range(N): tcum.append(tcum[-1] + 2 * seg[i] / (vp[i] + vp[(i + 1) % N]))
frac = lambda d: d - math.floor(d)
def where(d):
    s = frac(d) * L
    return min(bisect.bisect_right(cum, s) - 1, N - 1), s
def est_time(d):
    i, s = where(d)
    return (tcum[i] + (s - cum[i]) / vp[i]) / 0.97
RACE_LAP = tcum[-1] / 0.97

PIT_IN, STALL, PIT_OUT = 0.90, 0.975, 0.06
SPEEDS = {'lane': 16.0, 'crawl': 20.0, 'cool': 18.0}
DRIVERS = [  # CarIdx, name, number, flair, iRating, licence, qualifying pace (gap change per s), colours
    (1, "Lena Hoffmann", "7", "Germany", 3120, "A 3.41", -0.012, "1f4e9c,ffffff,e30613"),
    (2, "James Whitaker", "12", "United Kingdom", 2870, "A 2.95", -0.016, "0b6e4f,f2c14e,ffffff"),
    (3, "Rafael Souza", "21", "Brazil", 2410, "B 3.80", -0.006, "ffdf00,009c3b,002776"),
    (4, "Kenji Watanabe", "4", "Japan", 2650, "A 1.88", -0.009, "bc002d,ffffff,222222"),
    (5, "Chloe Bennett", "88", "Australia", 2250, "B 2.60", -0.004, "00843d,ffcd00,ffffff"),
    (6, "Tyler Brooks2", "31", "United States", 1980, "C 3.12", 0.002, "3c3b6e,b22234,ffffff"),
    (7, "Giulia Ferri", "55", "Italy", 2120, "B 4.01", 0.0, "009246,ffffff,ce2b37"),
]
PLAYER, PACE, LAPS = 4, 0, 8
IDS = [PACE] + [d[0] for d in DRIVERS]

class Ref:
    """The phantom: its distance (laps) at each tick of its own clock rho, which stands still on the grid."""
    def __init__(self, d0, vback, mode, pace=0.97):
        self.D, self.v, self.rho, self.mode, self.vback, self.hist, self.pace = d0, 0.0, 0.0, mode, vback, [d0], pace
    def step(self):
        if self.mode == 'grid': return
        prof = vp[where(self.D)[0]] * self.pace
        target = {'parade': 26.0, 'race': prof, 'caution': min(prof, 20.0)}[self.mode]
        self.v = min(target, self.v + 5 * DT) if target > self.v else \
            (target if self.mode == 'race' else max(target, self.v - 11 * DT))
        self.D += self.v * DT / L; self.rho += DT; self.hist.append(self.D)
    def at(self, rho):  # before rho 0 it came at vback
        if rho <= 0: return self.hist[0] + self.vback * rho / L
        i, f = int(rho / DT), rho / DT - int(rho / DT)
        return self.hist[-1] if i + 1 >= len(self.hist) else self.hist[i] + (self.hist[i + 1] - self.hist[i]) * f
    def gap(self, d):  # g that puts a car at distance d now
        if d <= self.hist[0]: return self.rho - (d - self.hist[0]) * L / self.vback
        i = min(bisect.bisect_left(self.hist, d), len(self.hist) - 1)
        a, b = self.hist[i - 1], self.hist[i]
        return self.rho - (i - 1 + (d - a) / (b - a)) * DT

class Car:
    def __init__(self, idx, d, mode):
        self.idx, self.D, self.mode, self.g, self.gt, self.rate = idx, d, mode, 0.0, 0.0, 0.0
        self.timer, self.stall, self.garage, self.off, self.flags, self.laps, self.speed = 0.0, None, False, 0.0, 0, [], 0.0
    def target(self, gt, rate): self.gt, self.rate = gt, rate

class Sim:
    def __init__(self, ref, cars):
        self.ref, self.cars, self.t, self.ev, self.frames = ref, cars, 0.0, {}, []
    def field(self): return sorted((c for c in self.cars.values() if c.idx != PACE), key=lambda c: -c.D)
    def once(self, name, cond):
        if name in self.ev or not cond: return False
        self.ev[name] = (self.t, self.field()[0].D)
        return True
    def run(self, script, until):
        while self.t < until:
            script(self)
            self.ref.step()
            for c in self.cars.values(): self.move(c)
            self.t = round(self.t + DT, 6)
            self.frames.append((self.t, {i: (c.D, c.mode, c.off > 0, c.flags, list(c.laps), c.speed)
                                         for i, c in self.cars.items()}))
    def move(self, c):
        d0 = c.D
        if c.mode == 'g':
            c.g += max(-c.rate * DT, min(c.rate * DT, c.gt - c.g))
            c.D = max(c.D, self.ref.at(self.ref.rho - c.g))
            if c.D - d0 > vp[where(d0)[0]] * DT / L:  # no faster than the track allows: lose time instead
                c.D, c.g = d0 + vp[where(d0)[0]] * DT / L, self.ref.gap(d0 + vp[where(d0)[0]] * DT / L)
            if c.stall is not None and frac(d0) < PIT_IN <= frac(c.D): c.mode = 'lane'
        elif c.mode in SPEEDS:  # slowing to it no harder than a car brakes (no speed drop that reads as a crash)
            c.D += max(SPEEDS[c.mode], c.speed - 8 * DT) * DT / L
            if c.mode != 'lane' and frac(d0) < PIT_IN <= frac(c.D): c.mode = 'lane'
            elif c.mode == 'lane' and c.stall is not None and frac(d0) < STALL <= frac(c.D):
                c.D, c.mode, c.timer, c.stall = math.floor(c.D) + STALL, 'stall', c.stall, None
            elif c.mode == 'lane' and frac(d0) < PIT_OUT <= frac(c.D):
                c.mode, c.g = 'g', self.ref.gap(c.D)
                c.target(c.g, 0.0)
        elif c.mode in ('stall', 'stop'):
            c.timer -= DT
            if c.timer <= 0: c.mode = 'crawl' if c.mode == 'stop' else 'garage' if c.garage else 'lane'
        if math.floor(c.D) > math.floor(d0):
            c.laps.append(self.t + DT * (math.floor(c.D) - d0) / (c.D - d0))
        c.speed, c.off = (c.D - d0) * L / DT, max(0.0, c.off - DT)

def qualifying():
    ref = Ref(0.0, 40.0, 'race', 0.985)  # on low fuel
    cars = {d[0]: Car(d[0], -1 + STALL, 'stall') for d in DRIVERS}
    for n, d in enumerate(DRIVERS): cars[d[0]].timer = 2 + 3 * n
    pace = {d[0]: d[6] for d in DRIVERS}
    def script(s):
        flag = s.ev.get('flag', (1e9,))[0]
        s.once('flag', s.t >= 60)
        for c in cars.values():
            if c.mode != 'g': continue
            if c.laps and c.laps[-1] > flag:  # took the flag: in-lap to the garage
                c.mode, c.stall, c.garage, c.flags = 'cool', 3.0, True, 1
            elif len(c.laps) < 2:
                c.target(c.g + 99, 0.08)  # out lap
            else:
                c.target(c.g + math.copysign(99, pace[c.idx]), abs(pace[c.idx]))
        c6 = cars[6]
        if s.once('off', 'flag' in s.ev and c6.mode == 'g' and frac(c6.D) > 0.6):
            c6.off = 2.2; c6.target(c6.g + 1.8, 0.3)
    sim = Sim(ref, cars)
    sim.run(script, 200)
    done = next(t for t, fr in sim.frames if all(fr[i][3] & 1 for i in cars))
    for t, fr in sim.frames: fr[PACE] = (-1.0, 'garage', False, 0, [], 0.0)
    return [f for f in sim.frames if f[0] <= done + 8], sim.ev, done

def race(grid):
    vback = 8.0
    pace = Car(PACE, -1 + 0.12, 'g')
    ref = Ref(pace.D + 8 * vback / L, vback, 'grid')
    cars = {PACE: pace}
    for k, idx in enumerate(grid): cars[idx] = Car(idx, -1 + 0.10 - 0.011 * k, 'g')
    for c in cars.values(): c.g = c.gt = ref.gap(c.D)
    c1, c2, c3, c4, c5, c6, c7 = (cars[i] for i in range(1, 8))
    def script(s):
        lead, t, ev = s.field()[0], s.t, s.ev
        if s.once('parade', t >= 30):
            ref.mode, pace.stall = 'parade', 1e9
            for k, idx in enumerate(grid): cars[idx].target(9 + 1.2 * k, 0.3)
        if s.once('go', ref.mode == 'parade' and ref.D >= -0.03): ref.mode = 'race'
        s.once('green', lead.D >= 0)
        if 'green' not in ev: return
        if s.once('pass', c5.D >= 0.3): c5.target(c3.g - 0.5, 0.04)
        if s.once('battle', c1.D >= 0.6): c1.target(c2.g + 0.45, 0.03)
        if s.once('off', c6.D >= 1.4): c6.off = 2.5; c6.target(c6.g + 2.0, 0.3)
        if s.once('lead', c1.D >= 2.3): c1.target(c2.g - 0.7, 0.03)
        if s.once('pit', c3.D >= 2.5): c3.stall = 8.0
        if s.once('crash', c7.D >= 3.5 and c7.mode == 'g'):
            c7.mode, c7.timer, c7.stall, c7.off = 'stop', 32.0, 15.0, 32.0  # stopped past the 15 s incident window, at 2x too
        if 'crash' in ev and not c7.flags & 1: c7.flags = 0x100000 if t >= ev['crash'][0] + 3 and c7.mode != 'g' else 0
        if s.once('caution', 'crash' in ev and t >= ev['crash'][0] + 8):
            ref.mode = 'caution'
            queue = [c for c in s.field() if c.mode == 'g' and c is not c7]
            for k, c in enumerate(queue): c.target(queue[0].g + 1.1 * k, 0.25)
        if s.once('pace_out', 'caution' in ev and t >= ev['caution'][0] + 10 and 0.86 <= frac(lead.D) < 0.9):
            pace.D, pace.mode, pace.timer = math.floor(lead.D) + STALL, 'stall', 0.1
        if 'pace_out' in ev and pace.mode == 'g' and s.once('pickup', True): pace.target(lead.g - 1.0, 0.3)
        if s.once('restart', 'pickup' in ev and lead.D > ev['pickup'][1] + 0.6 and frac(ref.D) >= 0.97):
            ref.mode, pace.stall = 'race', 1e9
            for k, c in enumerate(c for c in s.field() if c.mode == 'g'): c.target(c.g + 0.6 * k, 0.02)
        if s.once('pass2', 'restart' in ev and lead.D >= ev['restart'][1] + 0.4): c4.target(c2.g - 0.5, 0.04)
        s.once('white', lead.D >= LAPS - 1)
        s.once('checkered', lead.D >= LAPS)
        for c in s.field():
            if 'checkered' in ev and c.mode == 'g' and c.laps and c.laps[-1] >= ev['checkered'][0] - DT:
                c.mode, c.flags, c.stall, c.garage = 'cool', 1, 3.0, True
    sim = Sim(ref, cars)
    sim.run(script, 600)
    done = next(t for t, fr in sim.frames if all(fr[i][3] & 1 for i in grid))
    return [f for f in sim.frames if f[0] <= done + 240], sim.ev, done

# ---- telemetry rows ----
def telemetry(session, frames, state, flags, laps_total, time_limit, grid, info, day, carry={}):
    """Rows of telemetry; `carry` holds lap times the sim still shows from the session before."""
    rows, lead_t, lead_d, finished, at_flag = [], [], [], {}, {}
    for t, fr in frames:
        d = {i: s[0] for i, s in fr.items()}
        inw = {i: fr[i][1] != 'garage' for i in IDS}
        laps = {i: lap_times(fr[i][4], session) for i in IDS}
        best = {i: min(laps[i], default=0.0) for i in IDS}
        st = state(t)
        pos = dict.fromkeys(IDS, 0)
        if session == 0:
            ranked = sorted((i for i in IDS if best[i] > 0), key=lambda i: best[i])
        elif st < 4:
            ranked = grid
        else:
            for i in grid:  # after the flag: laps, then time of finishing
                if fr[i][3] & 1 and i not in finished: finished[i] = (-math.floor(d[i]), t, 0)
                if flags(t) & 1: at_flag.setdefault(i, math.floor(d[i]))
            ranked = sorted(grid, key=lambda i: finished.get(i, (-at_flag[i] - 1, 1e9, -d[i])) if flags(t) & 1 else -d[i])
        for k, i in enumerate(ranked): pos[i] = k + 1
        leader = ranked[0] if ranked else PLAYER
        if session == 1 and st >= 4:
            lead_t.append(t); lead_d.append(max(d[i] for i in grid))
            def gap(i):  # since the leader was where car i is
                k = min(bisect.bisect_left(lead_d, d[i]), len(lead_t) - 1)
                if k == 0 or lead_d[k] <= lead_d[k - 1]: return t - lead_t[k]
                return t - lead_t[k - 1] - (lead_t[k] - lead_t[k - 1]) * (d[i] - lead_d[k - 1]) / (lead_d[k] - lead_d[k - 1])
            f2 = [gap(i) if i != PACE and inw[i] else 0.0 for i in IDS]
        else:
            f2 = [best[i] - best[ranked[0]] if best[i] > 0 else 0.0 for i in IDS]
        pl = fr[PLAYER]
        rows.append({
            'SessionNum': session, 'SessionTime': t, 'SessionState': st, 'SessionFlags': flags(t),
            'SessionLapsRemainEx': 32767 if laps_total is None else laps_total if st < 4 else max(0, laps_total - math.floor(d[leader]) - 1),
            'SessionTimeRemain': max(0.0, time_limit - t) if time_limit else 30 - t if st < 3 else 604800 - t,
            'SessionTimeOfDay': day + t, 'SessionInfoUpdate': info(t), 'PlayerCarIdx': PLAYER,
            'IsOnTrack': int(inw[PLAYER]), 'Speed': max(0.0, pl[5]), 'Yaw': head[where(pl[0])[0]] if inw[PLAYER] else 0.0,
            'CamCarIdx': PLAYER if session == 0 else leader, 'CamGroupNumber': 9, 'CamCameraState': 0,
            'AirTemp': 23 + 0.0006 * (day + t - 48600), 'TrackTempCrew': 34 + 0.001 * (day + t - 48600), 'TrackWetness': 1,
            'Precipitation': 0.0, 'Skies': 1, 'WindVel': 2.8, 'WeatherDeclaredWet': 0, 'RelativeHumidity': 0.52,
            'CarIdxPosition': [pos[i] for i in IDS], 'CarIdxClassPosition': [pos[i] for i in IDS],
            'CarIdxLap': [math.floor(d[i]) + 1 if inw[i] else -1 for i in IDS],
            'CarIdxLapCompleted': [math.floor(d[i]) if inw[i] else -1 for i in IDS],
            'CarIdxLapDistPct': [frac(d[i]) if inw[i] else -1 for i in IDS],
            'CarIdxOnPitRoad': [int(fr[i][1] in ('lane', 'stall')) for i in IDS],
            'CarIdxTrackSurface': [-1 if not inw[i] else 1 if fr[i][1] == 'stall' else 2 if fr[i][1] == 'lane' else 0 if fr[i][2] else 3 for i in IDS],
            'CarIdxF2Time': f2, 'CarIdxEstTime': [est_time(d[i]) if inw[i] else 0.0 for i in IDS],
            'CarIdxLastLapTime': [laps[i][-1] if laps[i] else carry.get(i, (0.0, 0.0))[0] for i in IDS],
            'CarIdxBestLapTime': [best[i] or carry.get(i, (0.0, 0.0))[1] for i in IDS],
            'CarIdxSessionFlags': [fr[i][3] for i in IDS]})
    return rows

COLS = ['SessionNum', 'SessionTime', 'SessionState', 'SessionFlags', 'SessionLapsRemainEx', 'SessionTimeRemain',
        'SessionTimeOfDay', 'SessionInfoUpdate', 'PlayerCarIdx', 'IsOnTrack', 'Speed', 'Yaw', 'CamCarIdx', 'CamGroupNumber',
        'CamCameraState', 'AirTemp', 'TrackTempCrew', 'TrackWetness', 'Precipitation', 'Skies', 'WindVel',
        'WeatherDeclaredWet', 'RelativeHumidity', 'CarIdxPosition', 'CarIdxClassPosition', 'CarIdxLap', 'CarIdxLapCompleted',
        'CarIdxLapDistPct', 'CarIdxOnPitRoad', 'CarIdxTrackSurface', 'CarIdxF2Time', 'CarIdxEstTime', 'CarIdxLastLapTime',
        'CarIdxBestLapTime', 'CarIdxSessionFlags']
# what the stand-in interpolates, and how far from a straight line between two kept samples it may be
SMOOTH = {'SessionTime': 1e-6, 'SessionTimeRemain': 1e-6, 'SessionTimeOfDay': 1e-6, 'Speed': 1.0, 'Yaw': 0.03,
          'CarIdxLapDistPct': 3 / L, 'CarIdxF2Time': 0.06, 'CarIdxEstTime': 0.12, 'AirTemp': 0.01, 'TrackTempCrew': 0.01}
DIGITS = {'SessionTime': 2, 'SessionTimeRemain': 2, 'SessionTimeOfDay': 2, 'Speed': 2, 'Yaw': 3, 'CarIdxLapDistPct': 4,
          'CarIdxF2Time': 2, 'CarIdxEstTime': 1, 'CarIdxLastLapTime': 3, 'CarIdxBestLapTime': 3, 'AirTemp': 2,
          'TrackTempCrew': 2, 'WindVel': 1, 'RelativeHumidity': 2, 'Precipitation': 2}

def mix(name, a, b, f):  # as the stand-in plays it
    if name == 'CarIdxLapDistPct':
        p = a + (b - a - round(b - a)) * f  # crosses the line only at a sample, with the lap count
        return a if a < 0 or b < 0 else 0.9999 if p >= 1 else frac(p)
    if name == 'Yaw': return wrap(a + wrap(b - a) * f)
    if name == 'CarIdxEstTime' and b < a: return a
    return a + (b - a) * f

def fits(rows, i, j):
    a, b = rows[i], rows[j]
    for k in range(i + 1, j):
        r, f = rows[k], (k - i) / (j - i)
        for name, x in a.items():
            tol = SMOOTH.get(name)
            if tol is None:
                if x != r[name]: return False
                continue
            for xa, yb, zr in (zip(x, b[name], r[name]) if isinstance(x, list) else ((x, b[name], r[name]),)):
                e = zr - mix(name, xa, yb, f)
                if name == 'CarIdxLapDistPct' and zr >= 0: e -= round(e)
                if abs(wrap(e) if name == 'Yaw' else e) > tol: return False
    return True

def keep(rows, max_gap=50):
    kept, i = [rows[0]], 0
    while i < len(rows) - 1:
        j = i + 1
        while j + 1 < len(rows) and j + 1 - i <= max_gap and fits(rows, i, j + 1): j += 1
        kept.append(rows[j]); i = j
    return kept

def fmt(name, x):
    def one(y):
        if name.endswith('Flags'): return '0x%x' % y if y else '0'
        if name not in DIGITS: return str(int(y))
        s = ('%.*f' % (DIGITS[name], y)).rstrip('0').rstrip('.')
        return '0' if s in ('', '-0') else s
    return ' '.join(map(one, x)) if isinstance(x, list) else one(x)

# ---- session info ----
def q(s): return '"%s"' % s
def positions(rows):
    return ''.join('\n   - {Position: %d, CarIdx: %d, FastestLap: %d, FastestTime: %.4f, Incidents: %d}' % r for r in rows) or ' []'

def session_info(q_results, grid, r_results, incidents):
    drivers = ['   - {CarIdx: 0, UserName: Pace Car, TeamName: Pace Car, CarNumber: "0", CarNumberRaw: 0, CarScreenName: Safety Car, CarScreenNameShort: Safety Car, CarClassShortName: "", CarClassColor: "0xffffff", CarClassEstLapTime: %.4f, CarIsPaceCar: 1, IsSpectator: 0, IRating: 0, LicString: "R 0.01", FlairID: 0, FlairName: "", ClubName: "", CurDriverIncidentCount: 0, TeamIncidentCount: 0, CarDesignStr: "0,ffffff,000000,ff0000", HelmetDesignStr: "", CarNumberDesignStr: ""}' % RACE_LAP]
    for idx, name, num, flair, ir, lic, _, cols in DRIVERS:
        n = incidents.get(idx, 0)
        drivers.append('   - {CarIdx: %d, UserName: %s, TeamName: %s, CarNumber: %s, CarNumberRaw: %s, CarScreenName: Mazda MX-5 Cup, CarScreenNameShort: MX-5 Cup, CarClassShortName: MX-5 Cup, CarClassColor: "0xffda59", CarClassEstLapTime: %.4f, IRating: %d, LicString: %s, FlairID: %d, FlairName: %s, ClubName: League Club, CurDriverIncidentCount: %d, TeamIncidentCount: %d, CarDesignStr: "1,%s", HelmetDesignStr: "3,%s", CarNumberDesignStr: "0,0,%s"}'
                       % (idx, q(name), q(name), q(num), num, RACE_LAP, ir, q(lic), 100 + idx, q(flair), n, n, cols, cols, cols))
    groups = ['Nose', 'Gearbox', 'Roll Bar', 'Cockpit', 'Chase', 'Far Chase', 'Blimp', 'Chopper', 'TV1', 'TV2', 'Pit Lane', 'Scenic', 'Static']
    cams = '\n'.join(f' - {{GroupNum: {n + 1}, GroupName: {g}, IsScenic: {str(g == "Scenic").lower()}}}' for n, g in enumerate(groups))
    return f"""---
WeekendInfo:
 TrackName: lakeside park
 TrackID: 901
 TrackLength: {L / 1000:.2f} km
 TrackDisplayName: Lakeside Park
 TrackConfigName: Full Circuit
 TrackCity: Lakeside
 TrackCountry: USA
 SimMode: full
 SubSessionID: 71234567
 WeekendOptions:
  QualifyScoring: best lap
SessionInfo:
 Sessions:
 - SessionNum: 0
   SessionLaps: unlimited
   SessionTime: 60.0000 sec
   SessionNumLapsToAvg: 1
   SessionType: Lone Qualify
   SessionName: QUALIFY
   SessionTrackRubberState: moderate usage
   ResultsPositions:{positions(q_results)}
 - SessionNum: 1
   SessionLaps: {LAPS}
   SessionTime: unlimited
   SessionNumLapsToAvg: 1
   SessionType: Race
   SessionName: RACE
   SessionTrackRubberState: carry over
   QualifyPositions:{positions(grid)}
   ResultsPositions:{positions(r_results)}
QualifyResultsInfo:
 Results:{positions(q_results)}
CameraInfo:
 Groups:
{cams}
DriverInfo:
 PaceCarIdx: 0
 Drivers:
""" + '\n'.join(drivers) + '\n...\n'

def lap_times(crossings, session):  # in qualifying the out lap is not timed
    crossings = crossings[1:] if session == 0 else crossings
    return [b - a for a, b in zip(crossings, crossings[1:])]

def results(order, fr, incidents, session):
    out = []
    for k, i in enumerate(order):
        lt = lap_times(fr[i][4], session)
        best = min(lt, default=-1.0)
        out.append((k + 1, i, lt.index(best) + 1 if lt else -1, best, incidents.get(i, 0)))
    return out

def main():
    here = os.path.dirname(os.path.abspath(__file__))
    qf, qev, qdone = qualifying()
    qlast = qf[-1][1]
    qbest = {i: min(lap_times(qlast[i][4], 0), default=1e9) for i in IDS if i != PACE}
    grid = sorted(qbest, key=qbest.get)
    q_res = results(grid, qlast, {6: 1}, 0)
    rf, rev, rdone = race(grid)
    ev = lambda n: rev[n][0]
    rlast = rf[-1][1]
    # the leader's line crossings: when the first car reached each lap
    lead = [min(rlast[i][4][n] for i in grid if len(rlast[i][4]) > n) for n in range(max(len(rlast[i][4]) for i in grid))]
    o2g = next(x for x in lead if x > ev('pickup'))
    green2 = next(x for x in lead if x > ev('restart'))
    crash = ev('crash')
    at = lambda t: next(fr for ft, fr in rf if ft >= t)
    finish = {i: next((-math.floor(fr[i][0]), t) for t, fr in rf if fr[i][3] & 1) for i in grid}  # laps, then time
    docs = [session_info([], [], [], {}), session_info(q_res, [], [], {6: 1}), session_info(q_res, q_res, [], {6: 1}),
            session_info(q_res, q_res, results(sorted(grid, key=lambda i: -at(crash + 2)[i][0]), at(crash + 2), {6: 1, 7: 2}, 1), {6: 2, 7: 2}),
            session_info(q_res, q_res, results(sorted(grid, key=finish.get), rlast, {6: 1, 7: 2}, 1), {6: 2, 7: 2})]

    def rflags(t):
        if t < 30: return 0
        if t < ev('green'): return 0x200
        if t >= ev('checkered'): return 0x1
        if ev('caution') <= t < green2:
            return 0x4000 | (0x8000 if t < ev('caution') + 5 else 0) | (0x200 if t >= o2g else 0)
        return 0x4 | (0x2 if t >= ev('white') else 0)
    rstate = lambda t: 1 if t < 15 else 2 if t < 30 else 3 if t < ev('green') else 4 if t < rdone else 5 if t < rdone + 10 else 6
    rows = telemetry(0, qf, lambda t: 4 if t < qdone else 5 if t < qdone + 5 else 6, lambda t: 0x4 if t < 60 else 0x1,
                     None, 60, grid, lambda t: 0 if t < qdone else 1, 48600) + \
        telemetry(1, rf, rstate, rflags, LAPS, None, grid, lambda t: 2 if t < crash + 2 else 3 if t < rdone else 4, 48600 + 900,
                  {i: (lap_times(qlast[i][4], 0)[-1], qbest[i]) for i in grid})
    kept = keep(rows)
    head = '# Stand-in for a session recorded from the iRacing sim (not available here): telemetry samples\n' \
           '# for the IRSDKSharper stand-in, written by make_sample.py (format: stubs/IRSDKSharper/Recording.cs).\n'
    with open(os.path.join(here, 'sample.csv'), 'w') as f:
        f.write(head + ','.join(COLS) + '\n')
        prev = {}
        for r in kept:
            cells = [fmt(c, r[c]) for c in COLS]
            f.write(','.join('' if prev.get(c) == v else v for c, v in zip(COLS, cells)) + '\n')
            prev = dict(zip(COLS, cells))
    with open(os.path.join(here, 'sample.yaml'), 'w') as f:
        f.write('# Stand-in for iRacing session-info YAML (one document per update) for the IRSDKSharper stand-in,\n'
                '# written by make_sample.py.\n' + ''.join(docs))
    print(f'lap {RACE_LAP:.1f} s on {L:.0f} m; qualifying {qdone:.0f} s, race {rf[-1][0]:.0f} s; '
          f'{len(rows)} ticks kept as {len(kept)} samples; events {", ".join(f"{k} {v[0]:.0f}" for k, v in rev.items())}')

if __name__ == '__main__':
    main()

/*
 * Runs a background loop that keeps the CPU power limit, in milliwatts, just above the measured
 * package power, within the user's minimum and maximum. Each cycle reads telemetry, checks for
 * sustained GPU load, then advances a state machine. INICIALIZACION measures power at the maximum
 * and sets a first limit. NORMAL counts how long load stays above or below thresholds,
 * ESPERA_ESTABILIZACION collects power samples and recalibrates, and COOLDOWN holds for a set time
 * before returning to NORMAL. ApplyTdp splits the single limit into STAPM, slow, fast and APU
 * limits by the profile's ratios and sets CPU boost, and the loop re-sends the current limit at
 * least every PERSISTENCE_INTERVAL_MS.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CoreService.Hardware;
using CoreService.Helpers;
using Microsoft.Extensions.Logging;

namespace CoreService.Services.Tdp.Modes
{
    public class PkgFollowTdpMode : ITdpController
    {
        private readonly IHardwareController _hardware;
        private readonly TdpProfileManager _profileManager;
        private readonly ILogger<PkgFollowTdpMode> _logger;

        // State
        public string Name => "PkgFollow";
        /// <summary>
        /// Looked up in the profile manager on every ApplyTdp, so a change takes effect at the next
        /// apply, including the periodic one.
        /// </summary>
        public string CurrentBenefitProfile { get; set; } = "Balanced";
        private CancellationTokenSource? _loopCts;
        private Task? _loopTask;
        private int _maxTdpUser;
        private int _minTdpUser;
        /// <summary>
        /// "On" or "Off", ignoring case, forces boost; any other value lets the profile manager
        /// decide from the limit's position between minimum and maximum.
        /// </summary>
        private string _cpuBoostMode = "Auto";
        /// <summary>
        /// Current limit in milliwatts, which every state and the periodic re-apply send through
        /// ApplyTdp.
        /// </summary>
        private int _tdpActual;
        public event EventHandler<TdpStatusEventArgs>? StatusUpdated;

        // Estados del sistema (basados en documentación)
        private enum EstadoSistema
        {
            INICIALIZACION, // Entrada en servicio
            NORMAL,         // Estado operativo normal
            ESPERA_ESTABILIZACION, // Validación de picos transitorios
            COOLDOWN        // Post-recalibración
        }
        /// <summary>
        /// Reset to INICIALIZACION each time ControlLoop starts, so a stop followed by a start
        /// measures again from the maximum.
        /// </summary>
        private EstadoSistema _estadoActual;
        private DateTime _tiempoInicioCooldown;
        /// <summary>
        /// Set by a short cooldown, which waits COOLDOWN_CORTO instead of COOLDOWN_RECALIBRAR.
        /// </summary>
        private bool _cooldownCorto;
        private DateTime _tiempoInicioEstabilizacion;
        /// <summary>
        /// Whether the first high-load step (current + BoostJump) was taken; a second high-load
        /// trigger before any recalibration goes straight to the maximum instead.
        /// </summary>
        private bool _granSaltoAplicado;
        /// <summary>
        /// Milliseconds of consecutive high-load cycles, advanced by the loop interval per cycle
        /// rather than by measured time.
        /// </summary>
        private int _contadorAlto;
        private int _contadorBajo;
        /// <summary>
        /// Set once the GPU frequency raise has been sent for the current high-load run, so it is
        /// sent only once per run.
        /// </summary>
        private bool _isGpuUnlocked;

        // Limits are re-applied periodically
        private const int PERSISTENCE_INTERVAL_MS = 4000;
        /// <summary>
        /// Stamped by every ApplyTdp; MinValue makes the first comparison always exceed the
        /// interval.
        /// </summary>
        private DateTime _lastApplyTime = DateTime.MinValue;

        // Valores por defecto (cargados desde config.json)
        private readonly ConfigService _configService;

        /// <summary>
        /// Each setting is read from config on every access, so config changes apply from the next
        /// cycle without a restart.
        /// </summary>
        private float MARGEN_SEGURIDAD_BASE => _configService.Config.PkgFollowSettings.BaseSafetyMargin;
        private float FACTOR_MARGEN_DINAMICO => _configService.Config.PkgFollowSettings.DynamicMarginFactor;
        private int GRAN_SALTO_W => _configService.Config.PkgFollowSettings.BoostJump;
        private float UMBRAL_ALTO_CRITICO => _configService.Config.PkgFollowSettings.HighLoadThreshold;
        private float UMBRAL_BAJO_CRITICO => _configService.Config.PkgFollowSettings.LowLoadThreshold;
        private int TIEMPO_ACTIVACION_ALTO => _configService.Config.PkgFollowSettings.HighLoadTimeMs;
        private int TIEMPO_ACTIVACION_BAJO => _configService.Config.PkgFollowSettings.LowLoadTimeMs;
        private int COOLDOWN_RECALIBRAR => _configService.Config.PkgFollowSettings.RecalibrationCooldownMs;
        private int TIEMPO_ESTABILIZACION_PKG => _configService.Config.PkgFollowSettings.StabilizationTimeMs;
        private int VENTANA_SUAVIZADO_PKG => _configService.Config.PkgFollowSettings.SmoothingWindow;
        private float UMBRAL_ESTABILIDAD_PKG => _configService.Config.PkgFollowSettings.StabilityThreshold;
        private int DISTANCIA_MINIMA_RECALIBRACION => _configService.Config.PkgFollowSettings.MinRecalibrationDistance;
        private int CAMBIO_MINIMO_RECALIBRACION => _configService.Config.PkgFollowSettings.MinRecalibrationChange;
        private int DISTANCIA_MINIMA_MAXIMO => _configService.Config.PkgFollowSettings.MinMaxDistance;
        private int COOLDOWN_CORTO => _configService.Config.PkgFollowSettings.ShortCooldownMs;
        private int INTERVALO_CICLO => _configService.Config.PkgFollowSettings.LoopIntervalMs;
        private float GPU_BOTTLENECK_THRESHOLD => _configService.Config.PkgFollowSettings.GpuBottleneckThreshold;
        private int GPU_BOTTLENECK_TIME => _configService.Config.PkgFollowSettings.GpuBottleneckTimeMs;
        
        // Default if not set
        private int MAX_GPU_FREQ => _configService.Config.PkgFollowSettings.MaxGpuFreq > 0 ? _configService.Config.PkgFollowSettings.MaxGpuFreq : 2200;

        // Estructuras de datos
        private List<float> _lecturasPkgRecientes = new List<float>();
        /// <summary>
        /// MinValue means no GPU high-load run is being timed.
        /// </summary>
        private DateTime _gpuHighLoadStartTime = DateTime.MinValue;

        public PkgFollowTdpMode(IHardwareController hardware, TdpProfileManager profileManager, ILogger<PkgFollowTdpMode> logger, ConfigService configService)
        {
            _hardware = hardware;
            _profileManager = profileManager;
            _logger = logger;
            _configService = configService;
        }

        /// <summary>
        /// The linked token lets either the caller's token or StopAsync end the loop; the method
        /// returns at once while the loop runs on the thread pool.
        /// </summary>
        public Task StartAsync(CancellationToken ct)
        {
            _loopCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _loopTask = Task.Run(() => ControlLoop(_loopCts.Token));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Does nothing if the loop was never started; otherwise it waits for the loop to finish
        /// before disposing the token source.
        /// </summary>
        public async Task StopAsync()
        {
            if (_loopCts != null)
            {
                _loopCts.Cancel();
                try { await _loopTask!; } catch (OperationCanceledException) { }
                _loopCts.Dispose();
                _loopCts = null;
            }
        }

        /// <summary>
        /// The tdp argument is stored as the upper limit. Only a current limit above the new
        /// maximum is changed here; a limit below a new minimum stays until the next recalibration
        /// clamps it.
        /// </summary>
        public void UpdateSettings(int tdp, int minTdp, int maxTdp, string cpuBoostMode = "Auto")
        {
            _maxTdpUser = tdp; // Usuario establece objetivo máximo
            _minTdpUser = minTdp;
            _cpuBoostMode = cpuBoostMode;

            // Si el TDP actual está fuera de los nuevos límites, ajustar
            if (_tdpActual > _maxTdpUser)
            {
                _tdpActual = _maxTdpUser;
                ApplyTdp(_tdpActual, notify: true);
            }
        }

        private async Task ControlLoop(CancellationToken ct)
        {
            _logger.LogInformation("PkgFollow TDP Loop Started");
            _estadoActual = EstadoSistema.INICIALIZACION;

            // Loop de control
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var tel = await _hardware.GetTelemetryAsync();
                    float cpuLoad = tel.CpuUsage;
                    float gpuLoad = tel.GpuUsage;
                    // The larger of CPU and GPU usage drives NORMAL-state decisions, so saturation
                    // of either counts as high load.
                    float maxLoad = Math.Max(cpuLoad, gpuLoad);
                    float pkgPower = tel.CpuPower;

                    // GPU BOTTLENECK DETECTION
                    await CheckGpuBottleneck(gpuLoad);

                    switch (_estadoActual)
                    {
                        case EstadoSistema.INICIALIZACION:
                            // This phase awaits about 8 s (a 5 s wait plus three 1 s samples),
                            // during which no other state or GPU check runs.
                            await FaseInicializacion(ct);
                            break;

                        case EstadoSistema.NORMAL:
                            await ProcesarEstadoNormal(maxLoad, pkgPower, cpuLoad, gpuLoad, ct);
                            break;

                        case EstadoSistema.ESPERA_ESTABILIZACION:
                            await ProcesarEstadoEstabilizacion(pkgPower, ct);
                            break;

                        case EstadoSistema.COOLDOWN:
                            await ProcesarEstadoCooldown(maxLoad, pkgPower, cpuLoad, gpuLoad, ct);
                            break;
                    }

                    // Persistence Check
                    if ((DateTime.Now - _lastApplyTime).TotalMilliseconds > PERSISTENCE_INTERVAL_MS)
                    {
                         // Sent without notify, so the periodic re-apply raises no StatusUpdated
                         // event.
                         ApplyTdp(_tdpActual, notify: false);
                    }

                    await Task.Delay(INTERVALO_CICLO, ct);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in PkgFollow loop");
                    // If cancellation happens during this delay, the exception leaves the loop
                    // method, and StopAsync absorbs it.
                    await Task.Delay(INTERVALO_CICLO, ct);
                }
            }
        }

        private async Task FaseInicializacion(CancellationToken ct)
        {
            _logger.LogInformation("[PKG-INIT] Starting initialization phase");
            
            // Start at User Max TDP (Limit High)
            _tdpActual = _maxTdpUser > 0 ? _maxTdpUser : 30000;
            ApplyTdp(_tdpActual, notify: true);
            
            // Esperar 5 segundos para estabilización
            _logger.LogInformation($"[PKG-INIT] Waiting 5s for stabilization at {_tdpActual/1000}W");
            await Task.Delay(5000, ct);

            // Medir PKG estable con 3 muestras
            _logger.LogInformation("[PKG-INIT] Measuring stable PKG power (3 samples)");
            float pkgEstable = await MedirPkgEstable(3, ct);
            _logger.LogInformation($"[PKG-INIT] Measured PKG: {pkgEstable:F2}W");

            // With no positive sample, the limit stays at the maximum just applied and NORMAL
            // takes over.
            if (pkgEstable <= 0)
            {
                 _logger.LogWarning("[PKG-INIT] Invalid PKG reading, switching to NORMAL state");
                 _estadoActual = EstadoSistema.NORMAL;
                 return; 
            }

            // Calcular TDP inicial
            float margen = CalcularMargenSeguridad(pkgEstable);
            // Power is in watts and the margin in milliwatts. Example: 12.5 W with a 2000 mW base
            // margin and a 0.2 factor gives max(2000, 2500) = 2500, so the limit is 15000 mW
            // before clamping.
            int tdpCalculado = (int)((pkgEstable * 1000) + margen);

            // Clamp to User Limits
            tdpCalculado = Math.Max(_minTdpUser, Math.Min(_maxTdpUser, tdpCalculado));

            _logger.LogInformation($"[PKG-INIT] Calculated TDP: {pkgEstable:F2}W + {margen/1000f:F2}W margin = {tdpCalculado/1000}W");

            // Aplicar TDP calculado
            _tdpActual = tdpCalculado;
            ApplyTdp(_tdpActual, notify: true);

            // Transición a NORMAL
            _estadoActual = EstadoSistema.NORMAL;
            _logger.LogInformation($"[PKG-INIT] Initialization complete, entering NORMAL state at {_tdpActual/1000}W");
        }

        /// <summary>
        /// Load is in percent. Example: with a 500 ms loop and a HighLoadTimeMs of 2000, the fourth
        /// consecutive cycle above the high threshold triggers a raise, and any cycle in between
        /// the thresholds zeroes both counters.
        /// </summary>
        private async Task ProcesarEstadoNormal(float componenteLimitante, float pkgPower, float cpuLoad, float gpuLoad, CancellationToken ct)
        {
            _logger.LogDebug($"[PKG-NORMAL] Load:{componenteLimitante:F1}% PKG:{pkgPower:F2}W TDP:{_tdpActual/1000}W");

            // DETECCIÓN ALTA CARGA
            if (componenteLimitante > UMBRAL_ALTO_CRITICO)
            {
                _contadorAlto += INTERVALO_CICLO;
                _contadorBajo = 0;

                if (_contadorAlto >= TIEMPO_ACTIVACION_ALTO)
                {
                    await ActivarSubida(componenteLimitante);
                }
            }
            // DETECCIÓN CARGA BAJA
            else if (componenteLimitante < UMBRAL_BAJO_CRITICO)
            {
                _contadorBajo += INTERVALO_CICLO;
                _contadorAlto = 0;

                if (_contadorBajo >= TIEMPO_ACTIVACION_BAJO)
                {
                    await ActivarBajada(componenteLimitante);
                }
            }
            else
            {
                // Zona de confort
                _contadorAlto = 0;
                _contadorBajo = 0;
            }
        }

        /// <summary>
        /// Every path resets _contadorAlto and leaves NORMAL, so the next trigger needs another
        /// full HighLoadTimeMs. Example: at 12000 mW with a 25000 mW maximum, a 5000 mW jump and a
        /// MinMaxDistance of 2000 mW, the first trigger sets 17000 and a second sets 25000.
        /// </summary>
        private async Task ActivarSubida(float componenteLimitante)
        {
            // EARLY EXIT si ya está al máximo
            if (_tdpActual >= _maxTdpUser)
            {
                // Already at the maximum: waits out a short cooldown instead of raising.
                await ActivarCooldownCorto();
                return;
            }

            // Verificar distancia al máximo
            int distanciaAlMax = _maxTdpUser - _tdpActual;
            if (distanciaAlMax <= DISTANCIA_MINIMA_MAXIMO)
            {
                // Cerca del máximo, usar cooldown corto
                await ActivarCooldownCorto();
                return;
            }

            // Aplicar gran salto
            if (!_granSaltoAplicado)
            {
                // The stabilization that follows measures the draw at the raised limit and may
                // recalibrate it back down.
                int tdpNuevo = _tdpActual + GRAN_SALTO_W;
                tdpNuevo = Math.Min(tdpNuevo, _maxTdpUser);

                _tdpActual = tdpNuevo;
                ApplyTdp(_tdpActual, notify: true);
                _granSaltoAplicado = true;

                // Iniciar ESPERA_ESTABILIZACION
                _estadoActual = EstadoSistema.ESPERA_ESTABILIZACION;
                _tiempoInicioEstabilizacion = DateTime.Now;
                _lecturasPkgRecientes.Clear();
                _contadorAlto = 0;
            }
            else
            {
                // Segunda vez: saltar directo al máximo
                _tdpActual = _maxTdpUser;
                ApplyTdp(_tdpActual, notify: true);

                // Iniciar ESPERA_ESTABILIZACION
                _estadoActual = EstadoSistema.ESPERA_ESTABILIZACION;
                _tiempoInicioEstabilizacion = DateTime.Now;
                _lecturasPkgRecientes.Clear();
                _contadorAlto = 0;
            }
        }

        /// <summary>
        /// Changes no limit by itself; it enters stabilization so that Recalibrar sets the new
        /// limit from the measured draw. Within MinRecalibrationDistance of the minimum, it only
        /// restarts the low counter and stays in NORMAL.
        /// </summary>
        private async Task ActivarBajada(float componenteLimitante)
        {
            // Verificar distancia mínima para recalibrar
            int distanciaAlMin = _tdpActual - _minTdpUser;
            if (distanciaAlMin <= DISTANCIA_MINIMA_RECALIBRACION)
            {
                _contadorBajo = 0;
                return;
            }

            // Iniciar estabilización antes de recalibrar
            _estadoActual = EstadoSistema.ESPERA_ESTABILIZACION;
            _tiempoInicioEstabilizacion = DateTime.Now;
            _lecturasPkgRecientes.Clear();
            _contadorBajo = 0;
        }

        /// <summary>
        /// One positive reading is added per cycle, and samples are never dropped, so the mean and
        /// deviation cover every sample since entry. A recalibration happens early once at least
        /// SmoothingWindow samples have a deviation below the threshold, or at the timeout with
        /// whatever samples exist. With none, it returns to NORMAL without a change, and
        /// _granSaltoAplicado keeps its value.
        /// </summary>
        private async Task ProcesarEstadoEstabilizacion(float pkgPower, CancellationToken ct)
        {
            // Recolectar lecturas durante estabilización
            if (pkgPower > 0)
            {
                _lecturasPkgRecientes.Add(pkgPower);
            }

            var tiempoTranscurrido = (DateTime.Now - _tiempoInicioEstabilizacion).TotalMilliseconds;
            _logger.LogDebug($"[PKG-ESTAB] Samples:{_lecturasPkgRecientes.Count} Time:{tiempoTranscurrido/1000:F1}s PKG:{pkgPower:F2}W");

            // Verificar si ya hay suficientes muestras y el promedio es estable
            if (_lecturasPkgRecientes.Count >= VENTANA_SUAVIZADO_PKG)
            {
                float promedio = _lecturasPkgRecientes.Average();
                float desviacion = CalcularDesviacionEstandar(_lecturasPkgRecientes);
                
                _logger.LogDebug($"[PKG-ESTAB] Avg:{promedio:F2}W StdDev:{desviacion:F2} (threshold:{UMBRAL_ESTABILIDAD_PKG})");

                if (desviacion < UMBRAL_ESTABILIDAD_PKG)
                {
                    _logger.LogInformation($"[PKG-ESTAB] Stable! Recalibrating to {promedio:F2}W");
                    await Recalibrar(promedio);
                    return;
                }
            }

            // Si se acabó el tiempo de estabilización, recalibrar de todos modos
            if (tiempoTranscurrido >= TIEMPO_ESTABILIZACION_PKG)
            {
                _logger.LogInformation($"[PKG-ESTAB] Timeout reached, recalibrating with {_lecturasPkgRecientes.Count} samples");
                if (_lecturasPkgRecientes.Count > 0)
                {
                    await Recalibrar(_lecturasPkgRecientes.Average());
                }
                else
                {
                    // No hay lecturas válidas, volver a normal
                    _estadoActual = EstadoSistema.NORMAL;
                }
            }
        }

        /// <summary>
        /// Uses the same margin formula as initialization. Example: current 20000 mW, new 18500 mW
        /// and MinRecalibrationChange 2000 give a change of 1500, so the limit stays and the state
        /// goes back to NORMAL. A larger change is applied and starts the full cooldown.
        /// </summary>
        private async Task Recalibrar(float pkgEstable)
        {
            float margen = CalcularMargenSeguridad(pkgEstable);
            int tdpNuevo = (int)((pkgEstable * 1000) + margen);

            // Aplicar límites
            tdpNuevo = Math.Max(_minTdpUser, Math.Min(_maxTdpUser, tdpNuevo));

            var cambio = Math.Abs(tdpNuevo - _tdpActual);
            _logger.LogInformation($"[PKG-RECAL] PKG:{pkgEstable:F2}W Margin:{margen/1000f:F2}W NewTDP:{tdpNuevo/1000}W Change:{cambio/1000f:F2}W");

            // Verificar si el cambio es significativo
            if (cambio < CAMBIO_MINIMO_RECALIBRACION)
            {
                _logger.LogInformation($"[PKG-RECAL] Change too small ({cambio}mW < {CAMBIO_MINIMO_RECALIBRACION}mW), staying at {_tdpActual/1000}W");
                _estadoActual = EstadoSistema.NORMAL;
                _granSaltoAplicado = false;

                // Notifies without calling ApplyTdp; the unchanged limit is still re-sent by the
                // loop's periodic check.
                StatusUpdated?.Invoke(this, new TdpStatusEventArgs {
                    CurrentTdp = _tdpActual,
                    Message = $"TDP Stable: {_tdpActual / 1000}W (PKG: {pkgEstable:F1}W)",
                    ModeState = "Stable",
                    IsLimitReached = (_tdpActual >= _maxTdpUser || _tdpActual <= _minTdpUser)
                });
                return;
            }

            // Aplicar nuevo TDP
            _tdpActual = tdpNuevo;
            ApplyTdp(_tdpActual, notify: true);

            // Iniciar cooldown
            _estadoActual = EstadoSistema.COOLDOWN;
            _tiempoInicioCooldown = DateTime.Now;
            // A full cooldown waits RecalibrationCooldownMs.
            _cooldownCorto = false;
            _granSaltoAplicado = false;

            _logger.LogInformation($"[PKG-RECAL] Applied {_tdpActual/1000}W, entering COOLDOWN");
        }

        private async Task ProcesarEstadoCooldown(float componenteLimitante, float pkgPower, float cpuLoad, float gpuLoad, CancellationToken ct)
        {
            // Load and power play no part here: only the time elapsed since the cooldown started,
            // against the duration chosen by _cooldownCorto.
            var tiempoTranscurrido = (DateTime.Now - _tiempoInicioCooldown).TotalMilliseconds;

            if (tiempoTranscurrido >= (_cooldownCorto ? COOLDOWN_CORTO : COOLDOWN_RECALIBRAR))
            {
                _estadoActual = EstadoSistema.NORMAL;
                // Clearing the counters makes NORMAL count load time from zero after the cooldown.
                _contadorAlto = 0;
                _contadorBajo = 0;
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Waits COOLDOWN_CORTO (ShortCooldownMs) rather than a full recalibration's
        /// COOLDOWN_RECALIBRAR, and sets no new limit.
        /// </summary>
        private async Task ActivarCooldownCorto()
        {
            // Unlike Recalibrar, this leaves _granSaltoAplicado set, so a later raise still goes
            // straight to the maximum.
            _estadoActual = EstadoSistema.COOLDOWN;
            _tiempoInicioCooldown = DateTime.Now;
            _cooldownCorto = true;
            _contadorAlto = 0;
            await Task.CompletedTask;
        }

        /// <summary>
        /// Takes one reading per second, as many times as the argument asks, and keeps only
        /// positive readings. Example: 10, 0 and 12 W average to 11 W. It returns 0 when none is
        /// positive, which FaseInicializacion treats as invalid.
        /// </summary>
        private async Task<float> MedirPkgEstable(int segundos, CancellationToken ct)
        {
            List<float> lecturas = new List<float>();

            for (int i = 0; i < segundos; i++)
            {
                var tel = await _hardware.GetTelemetryAsync();
                if (tel.CpuPower > 0)
                {
                    lecturas.Add(tel.CpuPower);
                }
                await Task.Delay(1000, ct);
            }

            return lecturas.Count > 0 ? lecturas.Average() : 0;
        }

        private float CalcularMargenSeguridad(float pkgEstable)
        {
            // Margin in milliwatts: the larger of the fixed base and a fraction of the measured
            // power, converted from watts by the factor 1000.
            return Math.Max(MARGEN_SEGURIDAD_BASE, pkgEstable * 1000 * FACTOR_MARGEN_DINAMICO);
        }

        /// <summary>
        /// Population deviation, dividing by n. Example: 10 and 12 give a mean of 11 and squares
        /// summing to 2, so sqrt(2/2) = 1. Fewer than two values give 0, which passes any positive
        /// threshold.
        /// </summary>
        private float CalcularDesviacionEstandar(List<float> valores)
        {
            if (valores.Count < 2) return 0;

            var media = valores.Average();
            var sumaCuadrados = valores.Sum(v => (v - media) * (v - media));
            return (float)Math.Sqrt(sumaCuadrados / valores.Count);
        }

        private async Task CheckGpuBottleneck(float gpuLoad)
        {
            // The timer starts on the first cycle above the threshold. Any cycle at or below it
            // clears both the timer and the unlocked flag, so a later sustained run raises the
            // frequency again.
            if (gpuLoad > GPU_BOTTLENECK_THRESHOLD)
            {
                if (_gpuHighLoadStartTime == DateTime.MinValue)
                {
                    _gpuHighLoadStartTime = DateTime.Now;
                    _logger.LogDebug($"[GPU-BOTTLENECK] High GPU load detected: {gpuLoad:F1}%");
                }

                var duration = (DateTime.Now - _gpuHighLoadStartTime).TotalMilliseconds;
                if (duration >= GPU_BOTTLENECK_TIME && !_isGpuUnlocked)
                {
                    _logger.LogInformation($"[GPU-BOTTLENECK] Sustained high load ({duration/1000:F1}s), unlocking GPU to {MAX_GPU_FREQ}MHz");
                    await _hardware.SetGpuFrequencyAsync(MAX_GPU_FREQ);
                    _isGpuUnlocked = true;
                }
            }
            else
            {
                if (_gpuHighLoadStartTime != DateTime.MinValue)
                {
                    _logger.LogDebug($"[GPU-BOTTLENECK] GPU load dropped to {gpuLoad:F1}%, resetting");
                }
                _gpuHighLoadStartTime = DateTime.MinValue;
                _isGpuUnlocked = false;
            }
        }

        /// <summary>
        /// Example: 15000 mW with ratios 1.0, 1.1 and 1.25 gives STAPM 15000, slow 16500 and fast
        /// 18750. The checks below keep STAPM ≤ slow ≤ fast, so a slow ratio of 0.9 would lift slow
        /// to 15000.
        /// </summary>
        private void ApplyTdp(int tdp, bool notify = true)
        {
             // Map to 3 Limits using Manager
             var profile = _profileManager.GetProfileBehavior(CurrentBenefitProfile);

             var tdpStapm = (int)(tdp * profile.StapmRatio);
             var tdpSlow = (int)(tdp * profile.SlowRatio);
             var tdpFast = (int)(tdp * profile.FastRatio);

             // SAFETY: Signal Ordering
             if (tdpSlow < tdpStapm) {
                 TdpDebugLogger.Log($"[PkgFollow] Correcting: Slow ({tdpSlow}) < STAPM ({tdpStapm}), setting Slow = STAPM");
                 tdpSlow = tdpStapm;
             }
             if (tdpFast < tdpSlow) {
                 TdpDebugLogger.Log($"[PkgFollow] Correcting: Fast ({tdpFast}) < Slow ({tdpSlow}), setting Fast = Slow");
                 tdpFast = tdpSlow;
             }

             // Ratio Calculation (disabled in profile is 0)
             int tdpApu = profile.ApuRatio > 0 ? (int)(tdp * profile.ApuRatio) : 0;

              // The power-limit and boost calls are not awaited; the method continues and stamps
              // _lastApplyTime right after starting them.
              _hardware.SetPowerLimitsAsync(tdpStapm, tdpFast, tdpSlow, tdpApu);
             
             // DYNAMIC BOOST LOGIC
             bool boost;
             if (_cpuBoostMode.Equals("On", StringComparison.OrdinalIgnoreCase))
             {
                boost = true;
             }
             else if (_cpuBoostMode.Equals("Off", StringComparison.OrdinalIgnoreCase))
             {
                boost = false;
             }
             else
             {
                // Auto
                boost = _profileManager.ShouldEnableBoost(tdp, _minTdpUser, _maxTdpUser);
             }

             _hardware.SetCpuBoostAsync(boost);
             _lastApplyTime = DateTime.Now;

             // IsLimitReached is true at either user bound, including when the limit was clamped
             // to it.
             if (notify)
             {
                 StatusUpdated?.Invoke(this, new TdpStatusEventArgs { 
                     CurrentTdp = tdp,
                     Message = $"TDP Updated: {tdp/1000}W",
                     ModeState = _estadoActual.ToString(),
                     IsLimitReached = (tdp >= _maxTdpUser || tdp <= _minTdpUser)
                 });
             }
        }
    }
}
